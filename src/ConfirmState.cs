/*
 * Modal yes/no dialog. The constructor keeps the texts and the callback, and OnPush builds the
 * dialog from a prefab, initialises it and parents it under the UI root. When the player chooses,
 * the optional callback receives the bool, then the state pops itself and OnPop destroys the
 * dialog.
 */
using UnityEngine;

public class ConfirmState : GameState {
	public new const string NAME = "confirm";

	public ConfirmState( string strTitle, string strMessage, string strYes, string strNo, System.Action<bool> onConfirm )
		:
		base(
			NAME,
			GameStateFlags.AllowDebugOverlay |
			GameStateFlags.FadedUIPausesClock
		) {
		this.m_strTitle = strTitle;
		this.m_strMessage = strMessage;
		this.m_strYes = strYes;
		this.m_strNo = strNo;
		this.m_onConfirm = onConfirm;
	}

	private string m_strTitle;
	private string m_strMessage;
	private string m_strYes;
	private string m_strNo;

	private System.Action<bool> m_onConfirm;

	private ConfirmDialog m_confirm;

	public override void OnPush() {
		this.m_confirm = Object.Instantiate(
			UnityEngine.Resources.Load<ConfirmDialog>( "prefabs/ui/confirm_dialog" )
		);

		this.m_confirm.Init( this.m_strTitle, this.m_strMessage, this.m_strYes, this.m_strNo );

		this.m_confirm.onConfirm += this.OnConfirm;

		this.m_confirm.transform.SetParent( UI.instance.transform, false );
	}

	public override void OnPop() {
		Object.Destroy( this.m_confirm.gameObject );
	}

	private void OnConfirm( bool f ) {
		if ( this.m_onConfirm != null ) {
			// The callback runs before PopSelf, so this dialog is still on the stack while it
			// executes; a null callback just closes the dialog.
			this.m_onConfirm( f );
		}
		this.PopSelf();
	}
}
