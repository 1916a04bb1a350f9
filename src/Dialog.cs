using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The window a script talks through: what it says, its pictures and portraits become rows under
/// contentParent, and its options become buttons that run the state they name in the same script
/// context. The first command it shows triggers the window; after each run a script that has exited
/// or offers nothing to choose closes it. Dialog.instance is the plain "dialog" window; Popup,
/// InventoryPopup, SilentMovieDialog and TopTitlePopup are the windows other entry states name.
/// </summary>
public class Dialog : MonoBehaviour
{
	public static Dialog instance { get; private set; }

	public Transform contentParent;
	public WolText sayPrefab;
	public OptionButton optionPrefab;
	public OptionSay sayOptionPrefab;
	public OptionsIconAndSay iconSayOptionPrefab;
	public Image picturePrefab;
	public PortraitBuilder portraitPrefab;
	public DialogPrompt promptPrefab;
	/// <summary>
	/// Left and right padding of contentParent's layout, unless nogutters or the window asks for none.
	/// </summary>
	public int gutterWidth;

	public bool isTriggered { get; private set; }
	/// <summary>
	/// True once the rows shown offer something to choose: an option that is not greyed, or a prompt.
	/// </summary>
	public bool hasOptions { get; private set; }
	public ScriptContext scriptContext { get { return m_context; } }

	protected ScriptContext m_context;
	protected bool m_fNoGutters;

	// True from the trigger or a choice until the run's PostRunScript.
	bool m_fRunningScript;
	Button m_btnAnyKey;
	int m_frameAnyKey;
	List<GameObject> m_aryRow = new List<GameObject>();

	void Awake()
	{
		instance = this;
	}

	/// <summary>
	/// Every window starts hidden until a script triggers it.
	/// </summary>
	void Start()
	{
		if (!isTriggered)
			gameObject.SetActive(false);
	}

	public static bool FIsScriptTriggered(string strScript)
	{
		return instance.FIsScriptTriggeredInternal(strScript);
	}

	protected bool FIsScriptTriggeredInternal(string strScript)
	{
		return isTriggered && m_context != null && m_context.scriptID == strScript;
	}

	/// <summary>
	/// The script context's command handler: takes what a dialog shows and returns true for it; any
	/// other command is left to MEvalContext.
	/// </summary>
	public bool HandleCommand(MEvalContext ectx, MCommand cmd)
	{
		switch (cmd.op) {
		case MCommand.Op.NOGUTTERS:
			Trigger();
			m_fNoGutters = cmd.argCount == 0 || cmd.FArg(0);
			return true;

		case MCommand.Op.OPTION:
		case MCommand.Op.SAYOPTION:
		case MCommand.Op.GREYOPTION:
		case MCommand.Op.GRAYOPTION:
		case MCommand.Op.GREYSAYOPTION:
		case MCommand.Op.GRAYSAYOPTION:
		case MCommand.Op.ANYKEYOPTION:
			Trigger();
			AddOption(ectx, cmd);
			return true;

		case MCommand.Op.SAY:
		case MCommand.Op.SAYCOLUMN:
		case MCommand.Op.SAYCOLUMNS:
		case MCommand.Op.SAYCENTER:
		case MCommand.Op.SAYCENTERED:
		case MCommand.Op.LEFTSAY:
		case MCommand.Op.SAYLEFT:
		case MCommand.Op.LEFTSPEAK:
		case MCommand.Op.SPEAKLEFT:
		case MCommand.Op.RIGHTSAY:
		case MCommand.Op.SAYRIGHT:
		case MCommand.Op.RIGHTSPEAK:
		case MCommand.Op.SPEAKRIGHT:
			{
				Trigger();
				WolText text = AddRow(sayPrefab);
				text.text = cmd.StrArgSay();
				text.alignment = AnchorForSay(cmd.op, text.alignment);
			}
			return true;

		case MCommand.Op.PICTURE:
		case MCommand.Op.LEFTPICTURE:
		case MCommand.Op.RIGHTPICTURE:
		case MCommand.Op.PICTURELEFT:
		case MCommand.Op.PICTURERIGHT:
			if (cmd.argCount < 1) {
				cmd.LogError("expects the name of a picture");
				return true;
			}
			Trigger();
			{
				Image picture = AddRow(picturePrefab);
				picture.sprite = SpriteLoader.SpriteForName(cmd.StrArg(0));
				// The second argument is a sound, played once the picture is first seen.
				UIPlaySoundWhenFirstVisible sound = picture.GetComponent<UIPlaySoundWhenFirstVisible>();
				if (cmd.argCount > 1 && sound != null)
					sound.SetSound(cmd.StrArg(1));
			}
			return true;

		case MCommand.Op.LEFTPORTRAIT:
		case MCommand.Op.RIGHTPORTRAIT:
			if (cmd.argCount < 1) {
				cmd.LogError("expects an actor id, or player");
				return true;
			}
			{
				Trigger();
				PortraitBuilder portrait = AddRow(portraitPrefab);
				string strActor = cmd.StrArg(0);
				if (strActor == "player")
					portrait.ConfigureForPlayer();
				else
					portrait.ConfigureFromData(ModelManager.GetActor(strActor));
				// The right-hand portrait faces left, towards the text.
				portrait.faceLeft = cmd.op == MCommand.Op.RIGHTPORTRAIT;
			}
			return true;

		case MCommand.Op.CLEAR:
		case MCommand.Op.CLS:
			Depopulate();
			return true;

		case MCommand.Op.PROMPT:
			{
				// prompt(state, style, default) question: the answer goes to dialog_state.promptvalue,
				// then the state runs as if it were a chosen option.
				Trigger();
				DialogPrompt prompt = AddRow(promptPrefab);
				string strState = cmd.argCount > 0 ? cmd.StrArg(0) : null;
				if (cmd.argCount > 1)
					prompt.Configure(cmd.StrArg(1));
				if (cmd.argCount > 2)
					prompt.defaultOutput = cmd.StrArg(2);
				prompt.text = cmd.StrArgSay();
				prompt.onFilled += (str) => {
					MData dataState = DialogState();
					if (dataState != null)
						dataState.SetString(MCommand.KEY_PROMPT_RESPONSE, str);
					ChooseOption(strState);
				};
				hasOptions = true;
			}
			return true;
		}
		return false;
	}

	static TextAnchor AnchorForSay(MCommand.Op op, TextAnchor anchorDefault)
	{
		switch (op) {
		case MCommand.Op.SAYCENTER:
		case MCommand.Op.SAYCENTERED:
			return TextAnchor.UpperCenter;
		case MCommand.Op.LEFTSAY:
		case MCommand.Op.SAYLEFT:
		case MCommand.Op.LEFTSPEAK:
		case MCommand.Op.SPEAKLEFT:
			return TextAnchor.UpperLeft;
		case MCommand.Op.RIGHTSAY:
		case MCommand.Op.SAYRIGHT:
		case MCommand.Op.RIGHTSPEAK:
		case MCommand.Op.SPEAKRIGHT:
			return TextAnchor.UpperRight;
		default:
			return anchorDefault;
		}
	}

	/// <summary>
	/// option(state, icon) caption. A greyed option shows but can't be chosen and doesn't count in
	/// hasOptions; an any-key option is also taken by the next key (Update).
	/// </summary>
	void AddOption(MEvalContext ectx, MCommand cmd)
	{
		MCommand.Op op = cmd.op;
		string strState = cmd.argCount > 0 ? cmd.StrArg(0) : null;
		string strIcon = cmd.argCount > 1 ? cmd.StrArg(1) : null;
		bool fGrey = op == MCommand.Op.GREYOPTION || op == MCommand.Op.GRAYOPTION
			|| op == MCommand.Op.GREYSAYOPTION || op == MCommand.Op.GRAYSAYOPTION;
		bool fSay = op == MCommand.Op.SAYOPTION || op == MCommand.Op.GREYSAYOPTION || op == MCommand.Op.GRAYSAYOPTION;

		Component prefab = optionPrefab;
		if (fSay)
			prefab = string.IsNullOrEmpty(strIcon) ? (Component)sayOptionPrefab : iconSayOptionPrefab;
		Component row = AddButton(prefab, strState, () => ChooseOption(strState), cmd.StrArgSay());
		if (row is OptionsIconAndSay)
			((OptionsIconAndSay)row).icon.sprite = SpriteLoader.SpriteForName(strIcon);

		MData dataState = ectx.GetNamespace("dialog_state");
		dataState.SetInt(MCommand.KEY_NUM_OPTIONS, dataState.GetInt(MCommand.KEY_NUM_OPTIONS, 0, false) + 1);

		Button button = row.GetComponentInChildren<Button>(true);
		if (fGrey) {
			button.interactable = false;
			return;
		}
		hasOptions = true;
		if (op == MCommand.Op.ANYKEYOPTION) {
			m_btnAnyKey = button;
			m_frameAnyKey = Time.frameCount;
		}
	}

	/// <summary>
	/// Adds an option row made from prefab (an OptionButton, OptionSay or OptionsIconAndSay), named
	/// id, captioned text, whose button calls action.
	/// </summary>
	protected Component AddButton(Component prefab, string id, UnityAction action, string text)
	{
		Component row = AddRow(prefab);
		row.gameObject.name = id;
		row.GetComponentInChildren<Text>(true).text = text;
		row.GetComponentInChildren<Button>(true).onClick.AddListener(action);
		return row;
	}

	T AddRow<T>(T prefab) where T : Component
	{
		T row = Instantiate(prefab, contentParent);
		m_aryRow.Add(row.gameObject);
		return row;
	}

	void ChooseOption(string strState)
	{
		if (m_context == null || m_context.isExited) {
			ForceUntrigger();
			return;
		}
		Depopulate();
		DialogState().SetString(MCommand.KEY_LAST_OPTION, strState);
		m_fRunningScript = true;
		m_context.RunState(strState);
	}

	MData DialogState()
	{
		MEvalContext ectx = (m_context == null) ? null : m_context.evalContext;
		return (ectx == null) ? null : ectx.GetNamespace("dialog_state");
	}

	/// <summary>
	/// Shows the window for the current script. The script it shows, a queued command (no current
	/// script) or a script run inside it (an item's script run by additem) adds to the open window;
	/// any other script takes it over and the one that was waiting on it ends.
	/// </summary>
	void Trigger()
	{
		ScriptContext ctx = ScriptContext.current;
		if (isTriggered && (ctx == m_context || ctx == null || m_fRunningScript))
			return;

		if (m_context != null && m_context != ctx)
			m_context.ForceExitScript();

		gameObject.SetActive(true);
		m_context = ctx;
		OnTrigger();
		isTriggered = true;
		m_fRunningScript = ctx != null;
	}

	/// <summary>
	/// Called by ScriptContext after each run of the script this window shows.
	/// </summary>
	public void PostRunScript()
	{
		m_fRunningScript = false;

		LayoutGroup layout = (contentParent == null) ? null : contentParent.GetComponent<LayoutGroup>();
		if (layout != null)
			layout.padding.left = layout.padding.right = m_fNoGutters ? 0 : gutterWidth;

		OnPostRunScript();
	}

	/// <summary>
	/// Closes the window at once: ends its script, clears its rows and hides it. Safe when it is
	/// not triggered.
	/// </summary>
	public void ForceUntrigger()
	{
		OnUntrigger();
		isTriggered = false;
		m_fRunningScript = false;

		ScriptContext ctx = m_context;
		m_context = null;
		Depopulate();
		if (ctx != null)
			ctx.ForceExitScript();

		gameObject.SetActive(false);
	}

	protected void EndDialog()
	{
		ForceUntrigger();
	}

	/// <summary>
	/// Removes every row; they leave contentParent at once, so its child count this frame is right.
	/// </summary>
	protected void Depopulate()
	{
		foreach (GameObject row in m_aryRow) {
			if (row == null)
				continue;
			row.transform.SetParent(null);
			Destroy(row);
		}
		m_aryRow.Clear();
		hasOptions = false;
		m_btnAnyKey = null;

		MData dataState = DialogState();
		if (dataState != null)
			dataState.SetInt(MCommand.KEY_NUM_OPTIONS, 0);
	}

	/// <summary>
	/// A script shows its first command here, or takes over the open window. m_context is already the
	/// new script; isTriggered still tells whether the window was open. The plain dialog pauses the
	/// world while open, and starts empty with gutters.
	/// </summary>
	protected virtual void OnTrigger()
	{
		if (!isTriggered)
			ClockState.PushPause(ClockState.Clock.World);
		Depopulate();
		m_fNoGutters = false;
	}

	/// <summary>
	/// The window is closing; isTriggered is still set unless it was already closed.
	/// </summary>
	protected virtual void OnUntrigger()
	{
		if (isTriggered)
			ClockState.PopPause(ClockState.Clock.World);
	}

	/// <summary>
	/// After each run of the script's state, with its rows in place. The plain dialog closes when the
	/// script has exited or left nothing to choose.
	/// </summary>
	protected virtual void OnPostRunScript()
	{
		if (m_context == null || m_context.isExited || !hasOptions)
			ForceUntrigger();
	}

	/// <summary>
	/// An any-key option is taken by a key pressed after the frame it was offered in.
	/// </summary>
	protected virtual void Update()
	{
		if (isTriggered && m_btnAnyKey != null && Time.frameCount > m_frameAnyKey && Controls.dialog.anyKeyDown)
			m_btnAnyKey.onClick.Invoke();
	}
}
