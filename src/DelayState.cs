/*
 * Waits a set time on the dialog clock, then removes itself and either pushes a follow-up state or
 * runs an action, whichever constructor was used. With FadeUI it also waits for the UI fader to be
 * on.
 */
using UnityEngine;

public class DelayState : GameState {
	public new const string NAME = "delay";

	private GameState m_stateToPush;
	private System.Action m_action;
	private float m_dT;
	private double m_tEnd;

	public DelayState( GameState stateToPush, float dT, bool fFadeUI = false ) : base( NAME, (GameStateFlags)(GameStateFlags.PauseDialog | ( fFadeUI ? GameStateFlags.FadeUI : 0 )) ) {
		this.m_stateToPush = stateToPush;
		this.m_dT = dT;
	}

	public DelayState( System.Action action, float dT, bool fFadeUI = false ) : base( NAME, (GameStateFlags)(GameStateFlags.PauseDialog | ( fFadeUI ? GameStateFlags.FadeUI : 0 )) ) {
		this.m_action = action;
		this.m_dT = dT;
	}

	public override void OnEnter() {
		// The end time is taken on every enter, so if another state covers this one, the delay
		// restarts when it comes back on top.
		this.m_tEnd = ClockState.T( ClockState.Clock.Dialog ) + this.m_dT;
	}

	public override void OnUpdate() {
		if ( ClockState.T( ClockState.Clock.Dialog ) >= this.m_tEnd ) {
			// With a zero delay and FadeUI, this waits only for the fade, as CombatState's end
			// relies on.
			if ( !this.F( GameStateFlags.FadeUI ) || FadeState.instance.uiFader.isOn ) {
				var machine = WestOfLoathing.instance.state_machine;
				// This state is taken off the stack before the follow-up is pushed or the action
				// runs.
				machine.PopTo( name );
				machine.Pop( name );
				if ( this.m_stateToPush != null ) {
					machine.Push( this.m_stateToPush );
				}
				if ( this.m_action != null ) {
					this.m_action();
				}
			}
		}
	}
}
