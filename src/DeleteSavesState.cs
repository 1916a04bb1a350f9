/*
 * Shows the delete-saves UI under the UI root. When it closes, the game returns to the title if
 * saves were deleted and a "title_waa" state is on the stack; otherwise this state just pops.
 * OnPop destroys the UI object.
 */
using UnityEngine;
public class DeleteSavesState : GameState {
	public new const string NAME = "delete_saves";

	public DeleteSavesState() : base( NAME, GameStateFlags.AllowDebugOverlay ) {
	}

	private DeleteSavesUI m_delsaves;

	public override void OnPush() {
		this.m_delsaves = Object.Instantiate<DeleteSavesUI>(
			UnityEngine.Resources.Load<DeleteSavesUI>( "prefabs/ui/delete_saves" )
		);
		this.m_delsaves.transform.SetParent( UI.instance.transform, false );
		this.m_delsaves.onClose += this.OnCloseUI;
	}

	public override void OnPop() {
		Object.Destroy( this.m_delsaves.gameObject );
	}

	private void OnCloseUI() {
		if ( this.m_delsaves.deletedSaves && WestOfLoathing.instance.state_machine.HasState( "title_waa" ) ) {
			WestOfLoathing.instance.ReturnToTitle();
		} else {
			this.PopSelf();
		}
	}
}
