/*
 * Builds the title screen inside the world. Leaving Nil spawns the world prefab and hooks the
 * shooting and sign-hit events, Ready shows the title UI, and Popped unhooks them and destroys the
 * world. Sign hits push the chosen menu state behind a short DelayState, and any shot plays a
 * random ricochet. The teleport request always names the title world, with a uid that changes when
 * the capped save count does.
 */
using UnityEngine;

public class TitleStateWaa : GameState
{
	public const string NAME = "title_waa";
	public const float SIGN_BUTTON_DELAY = 0.5f;

	enum State
	{
		Nil,
		Ready,
		Popped,
	}

	const string TITLE_WAA = "title_screen";
	const string TITLE_UI = "prefabs/ui/title_screen";

	static string[] s_aStrRicochet = {
		"rico01",
		"rico02",
		"rico03",
		"rico04",
		"rico05",
		"rico06",
		"rico07",
		"rico08",
	};

	State m_state;
	GameObject m_gobjUI;
	int m_uidWaareq;
	/// <summary>
	/// Starts at -1 so the first OnEnter always bumps the request uid.
	/// </summary>
	int m_cSave = -1;

	public TitleStateWaa() : base(NAME, GameStateFlags.AllowDebugOverlay | GameStateFlags.RunApplicationInBackground | GameStateFlags.ClearInput | GameStateFlags.SuppressInteract)
	{
	}

	public override bool FTryGetWaareq(ref WaaRequest waareq) { waareq.waaid = TITLE_WAA; waareq.uid = m_uidWaareq; return true; }

	void SetState(State state)
	{
		// Runs setup for the state being left; leaving Nil creates the world and subscribes, so
		// only the first SetState call does it.
		switch (m_state) {
		case State.Nil:
			WestOfLoathing.instance.DisableDefaultCamera();
			Instantiate(WestOfLoathing.instance.waaPrefab);
			Shootable.onShootAnything += OnShootAnything;
			SignSwing.onHit += OnButton;
			break;
		}
		m_state = state;
		switch (m_state) {
		case State.Popped:
			SignSwing.onHit -= OnButton;
			Shootable.onShootAnything -= OnShootAnything;
			Destroy(Waa.instance.gameObject);
			WestOfLoathing.instance.EnableDefaultCamera();
			break;
		}
		// The UI is shown only in Ready; every other state hides it.
		if (state == State.Ready) {
			if (m_gobjUI != null) {
				m_gobjUI.SetActive(true);
			}
		}
		else {
			if (m_gobjUI != null) {
				m_gobjUI.SetActive(false);
			}
		}
	}

	public override void OnPush()
	{
		m_gobjUI = Instantiate(Resources.Load<GameObject>(TITLE_UI));
		m_gobjUI.transform.SetParent(UI.instance.transform, false);
		SetState(State.Ready);
	}

	public override void OnEnter()
	{
		// update uid whenever the save count changes
		int cSave = SavedGame.saveCount;
		// Counts above 2 are treated as 2, so going from 3 saves to 5 leaves the uid alone, while
		// going from 1 to 2 bumps it.
		if (cSave > 2) {
			cSave = 2;
		}
		if (cSave != m_cSave) {
			m_cSave = cSave;
			m_uidWaareq++;
		}
	}

	public override void OnUpdate()
	{
		if (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad) {
			return; // wait until the WAA is loaded before checking for buttons
		}
		switch (m_state) {
		case State.Ready:
			// Holding C continues from the last save, pushed behind a zero-length DelayState.
			if (Controls.ui.GetKey(KeyCode.C)) {
				WestOfLoathing.instance.state_machine.Push(new DelayState(new LoadLastSavedState(), 0.0f, true));
			}
			else {
				WestOfLoathing.HandleMenuKeys();
			}
			break;
		}
	}

	public override void OnPop()
	{
		if (m_gobjUI != null) {
			Destroy(m_gobjUI);
		}
		SetState(State.Popped);
	}

	void OnButton(string str)
	{
		if (!WestOfLoathing.instance.state_machine.IsState(name)) {
			// we don't disable colliders quick enough after the player hits a button
			// so check that the state is correct before handling button hits
			return;
		}
		switch (str) {
		case "new_game":
			WestOfLoathing.instance.state_machine.Push(new DelayState(new CreateCharacterStateWaa(), SIGN_BUTTON_DELAY));
			break;
		case "continue":
			WestOfLoathing.instance.state_machine.Push(new DelayState(new LoadLastSavedState(), SIGN_BUTTON_DELAY, true));
			break;
		case "load":
			WestOfLoathing.instance.state_machine.Push(new DelayState(new LoadState(), SIGN_BUTTON_DELAY));
			break;
		case "options":
			WestOfLoathing.instance.state_machine.Push(new DelayState(new OptionsState(), SIGN_BUTTON_DELAY));
			break;
		case "quit":
			WestOfLoathing.instance.QuitGame();
			break;
		case "":
			// ignore sign swings that don't specify a button
			break;
		default:
			Debug.Log("TitleStateWaa: unhandled button [" + str + "]");
			break;
		}
	}

	void OnShootAnything(Vector3 posHit)
	{
		// Random.Range with int bounds excludes the maximum, so any of the eight sounds can play.
		SoundPlayer.instance.PlaySound(s_aStrRicochet[Random.Range(0, s_aStrRicochet.Length)]);
	}
}
