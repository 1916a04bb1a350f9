/*
 * Shows a title card whenever a Waa finishes loading, unless it has no Waa data or asks to
 * suppress the card. OnWaaLoaded fills the name and journal texts and requests a show, and Update
 * then drives a small state machine: wait until the world is visible and its clock runs, slide up
 * by the content height, hold for showTime on the dialog clock, slide back and deactivate. The
 * resting position is captured the first time SetState runs while the state is still Nil.
 */
using UnityEngine;
using UnityEngine.UI;

public class TitleCard : MonoBehaviour
{
	enum State
	{
		Nil,
		Off,
		PrepareToShow,
		SlideOn,
		On,
		SlideOff,
	}

	public const string WAA_TITLECARD_SCRIPT = "ui_titlecard";
	public const string COMBAT_TITLECARD_SCRIPT = "ui_titlecard_combat";

	public Text waaName;
	public Text journalInfo;
	public RectTransform content;
	public float slideSpeed = 100;
	public float showTime = 2;

	Vector3 m_posOff;
	Vector3 m_posOn;
	State m_state;
	double m_tState;

	void OnWaaLoaded(Waa waa)
	{
		if (waa.waa != null && !waa.suppressTitleCard)
		{
			// In combat the Waa name is hidden and the combat script supplies the text; outside
			// combat the journal script is used only when the journal is available.
			bool fCombat = CombatState.isActive;

			if (!fCombat)
			{
				waaName.text = MCommand.MadlibString(waa.waa.name);
				waaName.gameObject.SetActive(true);
			}
			else
			{
				waaName.gameObject.SetActive(false);
			}

			string strScriptName;
			            
			if (fCombat)
				strScriptName = COMBAT_TITLECARD_SCRIPT;
			else if (Journal.isAvailable)
				strScriptName = WAA_TITLECARD_SCRIPT;
			else
				strScriptName = null;

			// With no script name the paragraph stays null, so the info line is hidden below.
			string strParagraph = strScriptName == null ? null : MPlayer.StrParagraph(strScriptName, MPlayer.instance, null, null);

			if (!string.IsNullOrEmpty(strParagraph))
			{
				journalInfo.text = MCommand.MadlibString(strParagraph);
				journalInfo.gameObject.SetActive(true);
			}
			else
			{
				journalInfo.gameObject.SetActive(false);
			}

			// Setting this state activates the object, so a card that had already slid off can be
			// shown again.
			SetState(State.PrepareToShow);
		}
	}

	void Awake()
	{
		Waa.onWaaLoaded += OnWaaLoaded;
	}

	void OnDestroy()
	{
		Waa.onWaaLoaded -= OnWaaLoaded;
	}

	void Update()
	{
		switch (m_state)
		{
		case State.Nil:
			SetState(State.Off);
			break;

		case State.PrepareToShow:
			// Waits for a visible world and a world clock that is advancing, so the card does not
			// slide in behind a fade or while the world is paused.
			if (FadeState.isWorldVisible && ClockState.Dt(ClockState.Clock.World) > 0)
				SetState(State.SlideOn);
			break;

		case State.SlideOn:
			if (FSlideToward(m_posOn))
				SetState(State.On);
			break;

		case State.On:
			// m_tState holds the dialog-clock time when On was entered, so the card holds for
			// showTime seconds of that clock.
			if (ClockState.T(ClockState.Clock.Dialog) - m_tState >= showTime)
				SetState(State.SlideOff);
			break;

		case State.SlideOff:
			if (FSlideToward(m_posOff))
				SetState(State.Off);
			break;
		}
	}

	/// <summary>
	/// Moves one tick toward posGoal and returns true once it has arrived. With dt 0.02 and
	/// slideSpeed 100 a tick covers 2 units; at 50 units away it moves 2 along the line, and when
	/// under 2 remain it snaps to the goal.
	/// </summary>
	bool FSlideToward(Vector3 posGoal)
	{
		float dt = ClockState.Dt(ClockState.Clock.Dialog);

		// A paused or stalled dialog clock makes no progress and never reports arrival.
		if (dt <= 0)
			return false;

		Vector3 pos = transform.localPosition;
		Vector3 d = posGoal - pos;
		float distanceTotal = d.magnitude;
		float distanceTick = dt * slideSpeed;

		if (distanceTotal < distanceTick)
		{
			transform.localPosition = posGoal;
			return true;
		}
		else
		{
			transform.localPosition = pos + d * (distanceTick / distanceTotal);
			return false;
		}
	}

	void SetState(State state)
	{
		// Leaving Nil records the editor-placed position as the hidden position, before any state
		// can move the transform.
		switch (m_state)
		{
		case State.Nil:
			m_posOff = transform.localPosition;
			break;
		}

		m_state = state;
		// Every state change restarts the timer the On state measures against.
		m_tState = ClockState.T(ClockState.Clock.Dialog);

		switch (m_state)
		{
		case State.Off:
			gameObject.SetActive(false);
			break;

		case State.PrepareToShow:
			gameObject.SetActive(true);
			m_posOn = m_posOff;
			// Forces layout so content.rect.height reflects the text just assigned before it sets
			// how far the card rises.
			Canvas.ForceUpdateCanvases();
			m_posOn.y += content.rect.height;
			transform.localPosition = m_posOff;
			break;
		}
	}
}
