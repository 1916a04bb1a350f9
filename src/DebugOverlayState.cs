/*
 * Shows the debug overlay while this state is on the stack, and makes it interactable only while
 * the state is on top, via OnEnter and OnExit. Backquote pops it.
 */
using UnityEngine;

public class DebugOverlayState : GameState {
	public new const string NAME = "debug_overlay";

	public DebugOverlayState() : base( NAME, GameStateFlags.PauseDialog ) {
	}

	private int m_cFrame;

	public override void OnPush() {
		this.m_cFrame = 0;
		DebugOverlay.Show();
	}

	public override void OnEnter() {
		DebugOverlay.SetInteractable( true );
	}

	public override void OnUpdate() {
		// The key is ignored on the first update after the push, so a key-down still reported in
		// that frame does not close the overlay at once.
		if ( this.m_cFrame > 0 && Controls.dev.GetKeyDown( KeyCode.BackQuote ) ) {
			this.PopSelf();
		}
		this.m_cFrame++;
	}

	public override void OnExit() {
		DebugOverlay.SetInteractable( false );
	}

	public override void OnPop() {
		DebugOverlay.Hide();
	}
}
