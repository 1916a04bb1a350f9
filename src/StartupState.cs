using UnityEngine;

public class StartupState : GameState
{
	public const string NAME = "startup";

	enum State
	{
		Nil,
		SetResolution, // -> ShowSplash
		ShowSplash, // use Time.realtimeSinceStartup to see if we've passed the max time. repeat until true -> LoadPermaFlags
		LoadPermaFlags, // -> StartPlatformStuff
		StartPlatformStuff, // -> Beat
		Beat, // -> LoadData
		LoadData, // -> AcquireFocus
		AcquireFocus, // -> WaitForPlatformStuff
		WaitForPlatformStuff, // -> HideSplash
		HideSplash, // -> Done
		Done,
	}

	const float MAX_STATE_TIME = 1.0f;

	State m_state;
	float m_tState;
	/// <summary>
	/// Counts down from zero, so Beat currently passes after a single frame.
	/// </summary>
	int m_cBeat; // number of frames to count before transitioning from one state to another

	SplashScreen m_splash;

	public StartupState() : base("startup", GameStateFlags.RunApplicationInBackground)
	{
	}

	public override void OnPush()
	{
		m_splash = Instantiate(Resources.Load<SplashScreen>("prefabs/ui/splash_screen"));
		m_splash.transform.SetParent(UI.uiParent, false);
	}

	void SetState(State state)
	{
		// Entering the same state twice is ignored, so each entry action runs only once.
		if (m_state == state) {
			return;
		}
		m_state = state;
		// The entry time is recorded so the splash timeouts below can measure time spent in each
		// step.
		m_tState = Time.realtimeSinceStartup;
		switch (m_state) {
		case State.SetResolution:
			VideoOptions.ForceReasonableResolution();
			break;
		case State.ShowSplash:
			m_splash.show = true;
			break;
		case State.LoadPermaFlags:
			SavedGame.LoadPermaflags();
			break;
		case State.StartPlatformStuff:
			SteamManager.OnStart();
			Achievements.OnStart();
			SocialOverlay.OnStart();
			DLC.OnStart();
			break;
		case State.Beat:
			m_cBeat = 0;
			break;
		case State.LoadData:
			ModelLoader.Instance.LoadLocal();
			break;
		case State.AcquireFocus:
			break;
		case State.WaitForPlatformStuff:
			// the platform initializations are synchronous
			// but I'm transitioning through this stage anyway in case that ever changes
			break;
		case State.HideSplash:
			m_splash.show = false;
			break;
		case State.Done:
			WestOfLoathing.instance.OnStartupComplete();
			break;
		}
	}

	public override void OnUpdate()
	{
		switch (m_state) {
		case State.Nil:
			SetState(State.SetResolution);
			break;
		case State.SetResolution:
			SetState(State.ShowSplash);
			break;
		case State.ShowSplash:
			// always show the screen for a decent amount of time, but don't show it too long
			if (m_splash.isFullyOn || Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME) {
				SetState(State.LoadPermaFlags);
			}
			break;
		case State.LoadPermaFlags:
			SetState(State.StartPlatformStuff);
			break;
		case State.StartPlatformStuff:
			SetState(State.Beat);
			break;
		case State.Beat:
			if (m_cBeat <= 0) {
				SetState(State.LoadData);
			}
			else {
				m_cBeat--;
			}
			break;
		case State.LoadData:
			SetState(State.AcquireFocus);
			break;
		case State.AcquireFocus:
			SetState(State.WaitForPlatformStuff);
			break;
		case State.WaitForPlatformStuff:
			SetState(State.HideSplash);
			break;
		case State.HideSplash:
			// spend the same MAX time but no more unless it's not transitioning
			if (m_splash.isFullyOff || Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME) {
				SetState(State.Done);
			}
			break;
		// Done and any unknown state pop the startup state.
		default:
			PopSelf();
			break;
		}
	}

	public override void OnPop()
	{
		Destroy(m_splash.gameObject);
	}
}
