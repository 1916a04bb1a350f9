/*
 * Menu overlay that creates the character sheet under the UI root, pauses the world clock, pushes
 * a blur and dismisses any triggered popup while it is on the stack. The sheet's close event pops
 * this state, and OnPop undoes the blur and pause and then destroys the sheet.
 */
using UnityEngine;

public class CharacterSheetState : MenuOverlayState {
	public new const string NAME = "character_sheet";

	public CharacterSheetState() : base( NAME, GameStateFlags.AllowDebugOverlay ) {
	}

	private CharacterSheet m_charsht;

	public override void OnPush() {
		this.m_charsht = Object.Instantiate<CharacterSheet>( UnityEngine.Resources.Load<CharacterSheet>( "prefabs/ui/character_sheet" ) );
		this.m_charsht.transform.SetParent( UI.instance.transform, false );
		this.m_charsht.onClose += this.OnClose;

		ClockState.PushPause( ClockState.Clock.World );

		Blur.Push();

		Popup.instance.ForceUntrigger();

		SoundPlayer.instance.PlayUISound( UISound.CHARACTERSHEETOPEN );
	}

	public override void OnPop() {
		SoundPlayer.instance.PlayUISound( UISound.CHARACTERSHEETCLOSE );

		Blur.Pop();
		ClockState.PopPause( ClockState.Clock.World );

		Object.Destroy( this.m_charsht.gameObject );

	}

	public override void OnClose() {
		this.PopSelf();
	}
}
