/*
 * Fades a CanvasGroup between off and on over fadeTime seconds of real time. Each Update fades on
 * while Push calls outnumber Pop calls or a FadeForTicks count remains, and fades off otherwise. A
 * small state machine drives this, with transition states that interpolate alpha. While Off,
 * raycasts and the Graphic are disabled; every other state blocks raycasts. isOn and isOff report
 * a settled end state, or a fade away from it that began under 0.01 s ago.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent( typeof( CanvasGroup ) )]
public class Fader : MonoBehaviour
{
	private enum State { Nil, Off, OffToOn, On, OnToOff };

	public float fadeTime = 0.1f;
	public bool startOn;

	private CanvasGroup m_cgroup;
	private Graphic m_graphic;
	private State m_state;
	private double m_tState;
	/// <summary>
	/// Set by Update once it sees On or Off, and cleared by every state change.
	/// </summary>
	private bool m_fSettled;
	private int m_cFade;
	private int m_cTickFade;

	private void Awake()
	{
		InitState();
	}

	private void InitState()
	{
		if( m_state == State.Nil ) {
			m_cgroup = GetComponent< CanvasGroup >();
			m_graphic = GetComponent< Graphic >();
			SetState( startOn ? State.On : State.Off );
		}
	}

	private void SetState( State state )
	{
		if( m_state == state ) {
			return;
		}

		State stateOld = m_state;
		switch( stateOld ) {
		case State.Off:
			// Leaving Off re-enables the Graphic that Off disabled.
			m_graphic.enabled = true;
			break;
		}

		m_state = state;
		m_tState = ClockState.T( ClockState.Clock.Realtime );
		m_fSettled = false;

		switch( m_state ) {
		case State.Off:
			m_cgroup.alpha = 0f;
			m_cgroup.blocksRaycasts = false;
			m_graphic.enabled = false;
			break;
		case State.OffToOn:
		case State.OnToOff:
			m_cgroup.blocksRaycasts = true;
			break;
		case State.On:
			m_cgroup.alpha = 1f;
			m_cgroup.blocksRaycasts = true;
			break;
		}
	}

	private void Update()
	{
		if( m_cFade > 0 || m_cTickFade > 0 ) {
			FadeOn();
		} else {
			FadeOff();
		}
		// Decremented after the check, so FadeForTicks(n) keeps the fader turning on for n frames.
		if( m_cTickFade > 0 ) {
			m_cTickFade--;
		}

		switch( m_state ) {
		case State.OnToOff: {
				float dt = (float)( ClockState.T( ClockState.Clock.Realtime ) - m_tState );
				if( dt >= fadeTime ) {
					SetState( State.Off );
				} else {
					m_cgroup.alpha = 1f - dt / fadeTime;
				}
			}
			break;
		case State.OffToOn: {
				float dt = (float)( ClockState.T( ClockState.Clock.Realtime ) - m_tState );
				if( dt >= fadeTime ) {
					SetState( State.On );
				} else {
					m_cgroup.alpha = dt / fadeTime;
				}
			}
			break;
		case State.Off:
		case State.On:
			m_fSettled = true;
			break;
		}
	}

	public void HideImmediately()
	{
		SetState( State.On );
	}

	public void ShowImmediately()
	{
		SetState( State.Off );
	}

	private void FadeOn()
	{
		switch( m_state ) {
		case State.Nil:
			InitState();
			FadeOn();
			break;
		case State.Off:
			SetState( State.OffToOn );
			break;
		case State.OnToOff: {
				float dt = (float)( ClockState.T( ClockState.Clock.Realtime ) - m_tState );
				SetState( State.OffToOn );
				// Shifts the start so the fade-in resumes from the current alpha: with fadeTime
				// 0.1, reversing 0.03 s into a fade-out leaves alpha 0.7, and the new start lies
				// 0.07 s back, so alpha continues from 0.7.
				m_tState += dt;
				m_tState -= fadeTime;
			}
			break;
		}
	}

	private void FadeOff()
	{
		switch( m_state ) {
		case State.Nil:
			InitState();
			FadeOff();
			break;
		case State.On:
			SetState( State.OnToOff );
			break;
		case State.OffToOn: {
				float dt = (float)( ClockState.T( ClockState.Clock.Realtime ) - m_tState );
				SetState( State.OnToOff );
				m_tState += dt;
				m_tState -= fadeTime;
			}
			break;
		}
	}

	public void Push()
	{
		m_cFade++;
	}

	public void Pop()
	{
		if( m_cFade <= 0 ) {
			m_cFade = 0;
			Debug.LogError( "Tried to pop fader " + gameObject.name + " when it hasn't been pushed!" );
			return;
		}
		m_cFade--;
	}

	public void FadeForTicks( int n )
	{
		// Takes the larger count, so a shorter request never cuts an earlier one short.
		m_cTickFade = Mathf.Max( m_cTickFade, n );
	}

	public bool isOn {
		get {
			if( m_fSettled && m_state == State.On ) {
				return true;
			}
			if( m_state == State.OnToOff && ( ClockState.T( ClockState.Clock.Realtime ) - m_tState ) < 0.01f ) {
				return true;
			}
			return false;
		}
	}

	public bool isOff {
		get {
			if( m_fSettled && m_state == State.Off ) {
				return true;
			}
			if( m_state == State.OffToOn && ( ClockState.T( ClockState.Clock.Realtime ) - m_tState ) < 0.01f ) {
				return true;
			}
			return false;
		}
	}
}
