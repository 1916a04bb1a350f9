/*
 * Runs a combat encounter as a game state and registers itself in a static field as the one
 * current combat. OnPush fades the UI and subscribes to Waa load and reload events. The combat
 * manager is only created when a Waa finishes loading (Started); a reload destroys it and waits
 * for the next load. Completion or OnClose moves to Ended, which pushes a DelayState that later
 * pops this state. OnPop unsubscribes, clears script queues and resets the world clock ratio.
 */
using UnityEngine;

public class CombatState : GameState {
	public CombatState()
		:
		base( NAME, GameStateFlags.AllowDebugOverlay ) {
	}

	public new const string NAME = "combat";

	private const int EXTRA_UI_FADE_TICKS = 5;

	private static CombatState s_combatstate;
	private CombatManager m_combat;

	private State m_state;

	private enum State {
		Nil,
		Pushed,
		Started,
		WaitForWaaReload,
		Ended,
		Popped,
	}

	/// <summary>
	/// False when no combat is registered, and also once this combat has Ended, even though it
	/// stays registered until OnPop.
	/// </summary>
	public static bool isActive { get { return s_combatstate != null && !s_combatstate.isEnding; } }

	public static void ForceSurrender() {
		if ( s_combatstate != null && s_combatstate.m_combat != null ) {
			s_combatstate.m_combat.ForceSurrender();
		}
	}

	/// <summary>
	/// Always requests the combat Waa with a faded UI; the request's uid is this object's hash
	/// code.
	/// </summary>
	public override bool FTryGetWaareq( ref WaaRequest waareq ) {
		waareq.waaid = CombatManager.waaid;
		waareq.flags = WaaRequestFlags.FadeUI;
		waareq.uid = this.GetHashCode();
		return true;
	}

	private bool isEnding { get { return this.m_state == State.Ended || this.m_state == State.Popped; } }

	public override void OnPush() {
		SoundPlayer.instance.PushAudioRate( MPlayer.instance.combatSpeed );
		this.SetState( State.Pushed );
	}

	public override void OnEnter() {
		switch ( m_state ) {
		case State.Started:
			this.UpdateClockRatio();
			this.m_combat.RefreshOptions();
			break;
		default:
			break;

		}
		// Popping and then pushing swaps the top audio rate for the current combat speed. Counts
		// stay balanced: one push in OnPush, a net zero here, and one pop in OnPop.
		SoundPlayer.instance.PopAudioRate();
		SoundPlayer.instance.PushAudioRate( MPlayer.instance.combatSpeed );
	}

	public override void OnPop() {
		this.SetState( State.Popped );
		SoundPlayer.instance.PopAudioRate();
	}

	private void SetState( State state ) {
		this.m_state = state;

		switch ( state ) {
		case State.Pushed:
			//start experience frame transition
			FadeState.FadeUIForTicks( EXTRA_UI_FADE_TICKS );

			Waa.onWaaLoaded += this.OnWaaLoaded;
			Waa.onWaaReloading += this.OnWaaReloading;

			// Only one combat is tracked, so a second push logs an error and overwrites the static
			// field.
			if ( s_combatstate != null ) {
				Debug.LogError( "CombatState pushed while another CombatState is active!" );
			}
			s_combatstate = this;
			MCommand.isCombatGoingOn = true;

			break;

		case State.Started:
			this.m_combat = Object.Instantiate<CombatManager>(
				UnityEngine.Resources.Load<CombatManager>( "prefabs/ui/combat_manager" )
			);
			this.m_combat.transform.SetParent( UI.instance.transform, false );
			this.m_combat.onCompleteCombat += this.OnCompleteCombat;

			this.m_combat.StartCombat();
			UpdateClockRatio();
			break;

		case State.WaitForWaaReload:
			Object.Destroy( this.m_combat.gameObject );
			ScriptQueue.ClearAllQueues();

			// we get pushed by wa_combat_result when we're ready to go, so we don't have
			//  anything to do right now
			break;

		case State.Ended:
			// Ending does not pop at once: a zero-length DelayState with FadeUI waits for the UI
			// fader to be on and then calls PopSelf.
			WestOfLoathing.instance.state_machine.Push( new DelayState( PopSelf, 0f, fFadeUI: true ) );
			break;

		case State.Popped:
			if ( this.m_combat != null ) {
				Object.Destroy( this.m_combat.gameObject );
			}
			ScriptQueue.ClearAllQueues();

			Waa.onWaaLoaded -= this.OnWaaLoaded;
			Waa.onWaaReloading -= this.OnWaaReloading;

			if ( s_combatstate != this ) {
				Debug.LogError( "CombatState popped while something else (" + s_combatstate + ") is the current state!" );
			}
			s_combatstate = null;
			MCommand.isCombatGoingOn = false;
			// Undoes the combat-speed ratio set in Started and OnEnter, restoring normal world
			// time.
			ClockState.SetClockRatio( 1d, ClockState.Clock.World );
			break;

		}
	}

	private void UpdateClockRatio() {
		ClockState.SetClockRatio( 
			MPlayer.instance.combatSpeed, 
			ClockState.Clock.World
		);

	}

	private void OnWaaReloading( Waa waa ) {
		SetState( State.WaitForWaaReload );
	}

	private void OnWaaLoaded( Waa waa ) {
		SetState( State.Started );
	}

	private void OnCompleteCombat( CombatResult combatresult ) {
		this.SetState( State.Ended );

		// Win and lose scripts run after the next Waa transition; any other result queues no
		// script.
		switch ( combatresult ) {
		case CombatResult.Won:
			Waa.RunAfterNextTransition( CombatManager.winscript, CombatManager.winscriptState );
			break;

		case CombatResult.Lost:
			Waa.RunAfterNextTransition( CombatManager.losescript, CombatManager.losescriptState );
			break;

		}
	}

	public override void OnClose() {
		this.SetState( State.Ended );
	}

}
