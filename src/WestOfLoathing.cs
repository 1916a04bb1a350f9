using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// The game's main object, which the scene creates. It builds the UI root with its dialog windows and the debug overlay,
/// the faders and the data loader, pushes StartupState, and runs the game state stack each frame; the menus open from here.
/// </summary>
public class WestOfLoathing : MonoBehaviour
{
	public const bool INDIECADEDEMO = false;
	public const float DEFAULT_MIXER_FADE_TIME = 0.5f;
	public const bool DONT_SHADOW_UPWARD = true;
	public const float MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER = 1.0f;
	public const float MIN_LIGHT_XZ_FROM_SHADOW_CASTER = 1.0f;
	public const float SHADOW_GROUP_Y_MAX_SINK_RATE = 10.0f;

	public static WestOfLoathing instance { get; private set; }

	public GameStateMachine state_machine { get; private set; }

	public Waa waaPrefab;
	public PlayerController playerPrefab;
	public AudioSource positionalAudioPrefab;
	public CombatSpeechBubble speechBubblePrefab;
	public CombatSpeechBubble thoughtBubblePrefab;
	public UI uiPrefab;
	public Dialog dialogPrefab;
	public Popup popupPrefab;
	public InventoryPopup inventoryPopupPrefab;
	public SilentMovieDialog silentMovieDialogPrefab;
	public TopTitlePopup topTitlePopupPrefab;
	public DebugOverlay debugOverlayPrefab;
	public Camera defaultCamera;
	public AudioMixer audioMixer;
	public Material elVibratoMaterial;
	public Material elVibratoUIMaterial;
	public Material fadeToWhiteMaterial;
	public bool hideUI;
	public bool allowContinueOnTitleScreen = true;
	public float zeroVolume = -80.0f;
	public float uiMusicVolume = -10.0f;
	public float volumeFadeRate = 40.0f;
	public float musicFadeTime = 1.0f;

	bool m_fStartupComplete;

	void Awake()
	{
		instance = this;
		state_machine = new GameStateMachine();
		Instantiate(uiPrefab);
		// The pointer surface under the UI takes clicks on the world.
		new GameObject("world_interaction", typeof(WorldInteraction)).transform.SetParent(UI.uiParent, false);
		foreach (Dialog dlg in new Dialog[] { dialogPrefab, popupPrefab, inventoryPopupPrefab, silentMovieDialogPrefab, topTitlePopupPrefab }) {
			Instantiate(dlg).transform.SetParent(UI.uiParent, false);
		}
		Instantiate(debugOverlayPrefab).transform.SetParent(UI.uiParent, false);
		FadeState fs = new GameObject("fade", typeof(FadeState)).GetComponent<FadeState>();
		fs.worldFader = NewFader("world_fader", fs.transform);
		fs.uiFader = NewFader("ui_fader", fs.transform);
		gameObject.AddComponent<ModelLoader>();
	}

	static Fader NewFader(string name, Transform parent)
	{
		var go = new GameObject(name, typeof(Image), typeof(Fader));
		go.transform.SetParent(parent, false);
		return go.GetComponent<Fader>();
	}

	void Start()
	{
		state_machine.Push(new StartupState());
	}

	void Update()
	{
		// Read before the states update, so the overlay skips the key that opened it.
		if (Controls.dev.GetKeyDown(KeyCode.BackQuote) && state_machine.top != null
			&& state_machine.top.F(GameStateFlags.AllowDebugOverlay)) {
			state_machine.Push(new DebugOverlayState());
		}
		// The platform's overlay holds play while it is open; its state pops once it closes.
		if (m_fStartupComplete && SocialOverlay.isOverlayActive && !state_machine.HasState(SocialOverlayState.NAME)) {
			state_machine.Push(new SocialOverlayState());
		}
		state_machine.Update();
		// The title follows startup, and comes back whenever play ends and the stack is empty.
		if (m_fStartupComplete && state_machine.count == 0) {
			state_machine.Push(new TitleStateWaa());
		}
	}

	void OnDestroy()
	{
		if (instance == this) {
			instance = null;
		}
	}

	public void OnStartupComplete()
	{
		m_fStartupComplete = true;
	}

	public void ShowClassChooser()
	{
		state_machine.Push(new ChooseClassState());
	}

	/// <summary>Ends whatever is on the stack and starts play from a save.</summary>
	public void StartGameplay(string strSave)
	{
		state_machine.PopAll();
		state_machine.Push(new GameplayState(strSave));
	}

	public void ReturnToTitle()
	{
		state_machine.PopAll();
	}

	public void QuitGame()
	{
		state_machine.PopAll();
		m_fStartupComplete = false;
		Application.Quit();
	}

	public void EnableDefaultCamera()
	{
		defaultCamera.gameObject.SetActive(true);
	}

	public void DisableDefaultCamera()
	{
		defaultCamera.gameObject.SetActive(false);
	}

	public static void AutoSave()
	{
		SavedGame.Save();
	}

	public static void HandleMenuKeys()
	{
		foreach (KeyCode key in s_aKeyMenu) {
			if (Controls.ui.GetKeyDown(key)) {
				instance.HandleKey(key);
				return;
			}
		}
	}

	static readonly KeyCode[] s_aKeyMenu = { KeyCode.Escape, KeyCode.I, KeyCode.C, KeyCode.J, KeyCode.M };

	static string StrMenuForKey(KeyCode key)
	{
		switch (key) {
		case KeyCode.Escape: return OptionsState.NAME;
		case KeyCode.I: return InventoryState.NAME;
		case KeyCode.C: return CharacterSheetState.NAME;
		case KeyCode.J: return JournalState.NAME;
		case KeyCode.M: return MapState.NAME;
		}
		return null;
	}

	/// <summary>
	/// A menu key closes the open menu; in play, another menu's key (not Escape) opens that menu in
	/// its place. In play every menu opens; elsewhere only the options.
	/// </summary>
	public void HandleKey(KeyCode key)
	{
		string strMenu = StrMenuForKey(key);
		GameState top = state_machine.top;
		if (strMenu == null || top == null) {
			return;
		}
		if (top is MenuOverlayState || top is MapState) {
			bool fSwitch = key != KeyCode.Escape && top.name != strMenu;
			if (fSwitch && !state_machine.HasState(GameplayState.NAME)) {
				return;
			}
			top.OnClose();
			if (!fSwitch || state_machine.top == top || state_machine.top == null) {
				return;
			}
			top = state_machine.top;
		}
		if (top.name == GameplayState.NAME || strMenu == OptionsState.NAME) {
			if (strMenu != MapState.NAME || MapState.isMapAvailable) {
				PushStateByName(strMenu);
			}
		}
	}

	public void PushStateByName(string name)
	{
		switch (name) {
		case OptionsState.NAME: state_machine.Push(new OptionsState()); break;
		case VideoOptionsState.NAME: state_machine.Push(new VideoOptionsState()); break;
		case InventoryState.NAME: state_machine.Push(new InventoryState()); break;
		case CharacterSheetState.NAME: state_machine.Push(new CharacterSheetState()); break;
		case JournalState.NAME: state_machine.Push(new JournalState()); break;
		case MapState.NAME: state_machine.Push(new MapState()); break;
		case StoreState.NAME: state_machine.Push(new StoreState()); break;
		default: Debug.LogWarning("PushStateByName: unknown state [" + name + "]"); break;
		}
	}
}
