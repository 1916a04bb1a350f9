/*
 * Shows the class-selection UI under the UI root while this state is on the stack. The UI's
 * onChose event pops the state, and OnPop destroys the UI object.
 */
using UnityEngine;

public class ChooseClassState : GameState {
	public ChooseClassState()
		:
		base( NAME, GameStateFlags.AllowDebugOverlay ) {
	}

	public new const string NAME = "choose_class";

	private const string UI_PREFAB = "prefabs/ui/character_class_select";
	private ChooseClass m_cc;

	public override void OnPush() {
		this.m_cc = Object.Instantiate<ChooseClass>( UnityEngine.Resources.Load<ChooseClass>( UI_PREFAB ) );
		this.m_cc.transform.SetParent( UI.instance.transform, false );
		this.m_cc.onChose += this.OnChose;
	}

	public override void OnPop() {
		Object.Destroy( this.m_cc.gameObject );
	}

	private void OnChose() {
		this.PopSelf();
	}
}
