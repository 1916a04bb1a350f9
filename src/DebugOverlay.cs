/*
 * Runs a developer console and a debug heads-up display. Each frame, Update polls Controls.dev key
 * chords to toggle the clutter, debug-info and FPS panels, refresh their text, open a delete-saves
 * state or teleport. Submitted text goes from OnSubmitInput into the history and then to
 * RunString, which dispatches on the first character to slash commands, conditions, expressions or
 * a single MCommand run through ScriptContext.DebugRunOneCommand. Awake sets the static s_instance
 * and OnDestroy clears it, so the static Show, Hide, SetInteractable and showDebugScriptObjects do
 * nothing, or return a default, when no overlay exists. Visibility and interactivity are stored on
 * the consoleGroup CanvasGroup, and the input validator reads them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEngine;
using UnityEngine.UI;

public class DebugOverlay : MonoBehaviour {

	public const KeyCode TOGGLE_VISIBLE_KEY = KeyCode.BackQuote;
	const KeyCode TOGGLE_POSITION_KEY = KeyCode.P;
	const KeyCode TOGGLE_CLUTTER_KEY = KeyCode.C;
	const KeyCode TOGGLE_HIDE_UI_KEY = KeyCode.H;
	const KeyCode TOGGLE_FPS_KEY = KeyCode.F;
	const KeyCode TELEPORT_TO_TWILIGHT_ZONE_KEYCODE = KeyCode.D;
	const KeyCode MARK_EVERYTHING_UNUSED_KEYCODE = KeyCode.U;
	const KeyCode CLEAR_INPUT_KEYCODE = KeyCode.Escape;

	/// <summary>
	/// Captures everything before the first '(' as the command name, so "give(sword)" gives "give";
	/// at least one character must come before the '(', so "(x)" does not match.
	/// </summary>
	private static readonly Regex RE_COMMAND = new Regex( @"(^[^\(]+)\(" );
	/// <summary>
	/// Captures from the first '(' to a ')' that ends the string, allowing trailing whitespace; the
	/// greedy capture keeps nested parentheses, so "say(a(b))" gives "a(b)".
	/// </summary>
	private static readonly Regex RE_ARGS = new Regex( @"\((.*)\)\s*$" );

	public InputField commandLine;
	public GameObject playerPositionObject;
	public Text playerPositionText;
	public GameObject clutterInfoObject;
	public Text clutterInfoText;
	public GameObject debugInfoObject;
	public Text debugInfoText;
	public GameObject fpsInfoObject;
	public CanvasGroup consoleGroup;

	// Ungodly hack to clear input field when ` is pressed
	bool m_fFixedCursor = true;

	/// <summary>
	/// OnSubmitInput drops the oldest entry once the list holds this many, so the history never
	/// grows past 100.
	/// </summary>
	const int MAX_HISTORY = 100;
	List<string> m_aryStrHistory = new List<string>();
	/// <summary>
	/// Reset to -1 after every submit.
	/// </summary>
	int m_iStrHistoryScroll = -1;

	const string DEBUG_ANIM_TRIGGER = "debug_anim";

	KeyCode m_kcToggleVisible;

	/// <summary>
	/// Returns true when there is no overlay or no position panel. Awake deactivates that panel, so
	/// once an overlay exists this reads false until something activates the panel.
	/// </summary>
	public static bool showDebugScriptObjects {
		get {
			if ( s_instance == null ) return true;
			if ( s_instance.playerPositionObject == null ) return true;
			return s_instance.playerPositionObject.activeSelf;
		}
	}

	readonly Regex RE_QUOTED_MADLIB = new Regex( @"^""([^""]*)""\w,\w(.*)$" );
	/// <summary>
	/// Greedy first group splits at the last comma, so "a,b,5" gives storyline "a,b" and count "5".
	/// </summary>
	readonly Regex RE_UNQUOTED_MADLIB = new Regex( @"^(.+),(.+)$" );

	const KeyCode TOGGLE_DEBUG_INFO_KEY = KeyCode.I;

	bool m_fCommandKeyDown;

	/// <summary>
	/// The validator is hooked before the console is hidden. The interactable setter returns early
	/// when the value is unchanged, so setting it false here only deactivates the field if the
	/// group started out interactable.
	/// </summary>
	void Awake() {
		s_instance = this;

		commandLine.onValidateInput += ChValidateCommandLineInput;
		visible = false;
		interactable = false;

		if ( playerPositionObject != null ) {
			playerPositionObject.SetActive( false );
		}
		if ( clutterInfoObject != null ) {
			clutterInfoObject.SetActive( false );
		}
		if ( debugInfoObject != null ) {
			debugInfoObject.SetActive( false );
		}
		if ( fpsInfoObject != null ) {
			fpsInfoObject.SetActive( false );
		}
	}

	/// <summary>
	/// Clearing the static makes the static entry points no-ops after destruction.
	/// </summary>
	void OnDestroy() {
		s_instance = null;
	}

	/// <summary>
	/// Shift+C toggles the panel. The text is rebuilt only while the panel is active in the
	/// hierarchy, and the ClutterSystem is looked up again under the current Waa on every call.
	/// </summary>
	void UpdateClutterInfo() {
		if ( clutterInfoObject == null ) return;

		if ( Controls.dev.GetKeyDown( KeyCode.C, Controls.MetaKey.Shift ) ) {
			clutterInfoObject.SetActive( !clutterInfoObject.activeSelf );
		}

		if ( !clutterInfoObject.activeInHierarchy || clutterInfoText == null ) return;
		if ( Waa.instance == null ) {
			clutterInfoText.text = "clutter:\n<no WAA>";
			return;
		}

		var cs = Waa.instance.GetComponentInChildren<ClutterSystem>();
		if ( cs == null ) {
			clutterInfoText.text = "clutter:\nnone in this WAA";
			return;
		}
		clutterInfoText.text = string.Format( "clutter:\n seed: {0}\n count: {1}", cs.seed, cs.count );
	}

	void UpdateDebugInfo() {
		if ( debugInfoText == null ) return;

		if ( debugInfoObject != null ) {
			if ( Controls.dev.GetKeyDown( KeyCode.I, Controls.MetaKey.ControlAndShift ) ) {
				debugInfoObject.SetActive( !debugInfoObject.activeSelf );
			}

			if ( !debugInfoObject.activeInHierarchy ) return;
		}

		var sb = new StringBuilder();
		sb.Append( "clock ratio:" );
		// Walks every clock from World to Realtime by enum value, so the enum must keep those two as
		// the first and last of a contiguous range.
		for ( var c = ClockState.Clock.World; c <= ClockState.Clock.Realtime; c++ ) {
			sb.Append( "\n  " );
			sb.Append( c.ToString() );
			sb.Append( ": " );
			sb.Append( ClockState.Rdt( c ) );
		}

		sb.Append( "\n\ninput enabled:" );
		// Same contiguity rule applies to ControlClass between Player and Max.
		for ( var cc = Controls.ControlClass.Player; cc < Controls.ControlClass.Max; cc++ ) {
			sb.Append( "\n  " );
			sb.Append( cc.ToString() );
			sb.Append( ": " );
			sb.Append( Controls.FIsControlClassEnabled( cc ) );

		}
		// Text lists each clock's Rdt value, then each control class with its enabled flag, one
		// per indented line.
		debugInfoText.text = sb.ToString();
	}

	/// <summary>
	/// The seed stops at uint.MaxValue rather than wrapping round to zero.
	/// </summary>
	public void IncrementClutterSeed() {
		if ( Waa.instance == null ) return;
		var cs = Waa.instance.GetComponentInChildren<ClutterSystem>();
		if ( cs == null ) return;

		if ( cs.seed == uint.MaxValue ) return;
		++cs.seed;
	}

	/// <summary>
	/// The seed stops at zero rather than wrapping round to uint.MaxValue.
	/// </summary>
	public void DecrementClutterSeed() {
		if ( Waa.instance == null ) return;
		var cs = Waa.instance.GetComponentInChildren<ClutterSystem>();
		if ( cs == null ) return;

		if ( cs.seed == 0 ) return;
		--cs.seed;
	}

	public void IncrementClutterCount() {
		if ( Waa.instance == null ) return;
		var cs = Waa.instance.GetComponentInChildren<ClutterSystem>();
		if ( cs == null ) return;

		++cs.count;
	}

	/// <summary>
	/// Does nothing when the count is already zero.
	/// </summary>
	public void DecrementClutterCount() {
		if ( Waa.instance == null ) return;
		var cs = Waa.instance.GetComponentInChildren<ClutterSystem>();
		if ( cs == null ) return;

		if ( cs.count == 0 ) return;
		--cs.count;
	}

	/// <summary>
	/// F with no modifier toggles the FPS object; no text is written here.
	/// </summary>
	void UpdateFpsInfo() {
		if ( fpsInfoObject == null ) return;
		if ( Controls.dev.GetKeyDown( KeyCode.F ) ) {
			fpsInfoObject.SetActive( !fpsInfoObject.activeSelf );
		}
	}

	/// <summary>
	/// Panel updates run before the key checks that can push a state or change the Waa in the same
	/// frame.
	/// </summary>
	void Update() {
		UpdateClutterInfo();
		UpdateDebugInfo();
		UpdateFpsInfo();
		CheckForDeleteSavedGames();
		CheckForTwilightZoneTeleport();
	}

	void CheckForDeleteSavedGames() {
		// Both Shift keys with D push the delete-saves wizard onto the state machine.
		if (Controls.dev.GetKeyDown(KeyCode.D, Controls.MetaKey.BothShifts)) {
			// Delete Data/Saves folder confirmation wizard.
			WestOfLoathing.instance.state_machine.Push(new DeleteSavesState());
		}
	}

	void CheckForTwilightZoneTeleport() {
		// Ctrl+D teleports to the "aaa_twilightzone" Waa; the other D chord differs only in its
		// modifier.
		if( Controls.dev.GetKeyDown(KeyCode.D, Controls.MetaKey.Control) ) {
			Waa.TeleportToWaa( "aaa_twilightzone", false );
		}
	}


	// -------------------- COMMAND LINE PROCESSING

	void SetCommandLineText( string str ) {
		// Turning the object off and on runs the field's OnDisable and OnEnable with the new text
		// before it is focused and the caret moved to the end.
		commandLine.text = str;
		commandLine.gameObject.SetActive( false );
		commandLine.gameObject.SetActive( true );
		commandLine.ActivateInputField();
		commandLine.MoveTextEnd( false );
	}

	/// <summary>
	/// Trims the input and ignores empty results. The prefix character is removed before dispatch,
	/// so "=1+2" calls RunExpression("1+2") and "/cls" calls RunSlashCommand("cls").
	/// </summary>
	public void RunString( string strCommand ) {
		strCommand = strCommand.Trim();
		if ( String.IsNullOrEmpty( strCommand ) ) return;

		if ( strCommand[0] == '/' ) {
			RunSlashCommand( strCommand.Substring( 1 ) );
		} else if ( strCommand[0] == '?' ) {
			RunCondition( strCommand.Substring( 1 ) );
		} else if ( strCommand[0] == '=' ) {
			RunExpression( strCommand.Substring( 1 ) );
		} else {
			RunCommand( strCommand );
		}
	}

	void DoReload( bool fDownload, bool fReloadSprites, bool fReloadSounds ) {
	}

	/// <summary>
	/// Splits on single spaces or tabs without removing empty entries, so "flags  a" yields an
	/// empty second token. Only the first token is lowercased, and unknown names fall through
	/// without effect.
	/// </summary>
	void RunSlashCommand( string strCommandOrig ) {
		var aStr = strCommandOrig.Split( new[] { ' ', '\t' } );
		var strSlash = aStr[0].ToLower();

		switch( strSlash ) {

		case "reload":
			break;

		case "cls":
			MLog.Instance.Clear();
			break;

		case "commands":
			var sb = new StringBuilder();
			sb.Append( "These commands are supported in dialog scripts:");
			foreach( var strCommand in Enum.GetNames( typeof( MCommand.Op ) ) ) {
				sb.Append( '\n' );
				sb.Append( '\t' );
				sb.Append( strCommand );
			}
			break;

		case "save":
			SavedGame.Save();
			break;

		case "load":
			if ( aStr.Length > 1 ) {
				// Takes everything after the first token from the unsplit text, so "load My Hero"
				// loads "My Hero" with its inner space kept. Either load path then refreshes the
				// current Waa's elements.
				var strCharName = strCommandOrig.Substring( aStr[0].Length ).Trim();
				SavedGame.LoadCharacter( strCharName );
			} else {
				SavedGame.Load();
			}
			if ( Waa.instance != null ) {
				Waa.instance.UpdateElementsAfterScript();
			}
			break;

		case "screeninfo":
			var cam = Camera.main;
			if ( cam != null ) {
				var id = cam.targetDisplay;
				if ( id >= 0 && id < Display.displays.Length ) {
					var display = Display.displays[id];
				}
			}
			break;

        case "states":
            if (WestOfLoathing.instance == null) break;

            WestOfLoathing.instance.state_machine.LogStates();

            break;

        case "d":
		case "du":
		case "dum":
		case "dump":
			var jsonMPlayer = MPlayer.instance.Serialize();
			var strPlayer = jsonMPlayer.ToString( true );
			break;

		// With no arguments, lists every key in flags with its data value. Otherwise each argument
		// is looked up with GetString, and a null result is reported as not present.
		case "f":
		case "fl":
		case "fla":
		case "flag":
		case "flags":
			var strFlags = "flags:";
			if ( aStr.Length < 2 ) {
				foreach( var strKey in MPlayer.instance.flags ) {
					strFlags += "\n    \"" + strKey + "\": \"" + MPlayer.instance.data[strKey] + "\"";
				}
			} else {
				for( var i = 1; i < aStr.Length; ++i ) {
					var strKey = aStr[i];
					var strValue = MPlayer.instance.GetString( strKey );
					if ( strValue == null ) {
						strFlags += "\n    \"" + strKey + "\" is not present";
					} else {
						strFlags += "\n    \"" + strKey + "\": \"" + strValue + "\"";
					}
				}
			}
			break;

		// Same listing pattern as flags, but over the dailyflags store, whose keys come from
		// GetDataKeys.
		case "dailyflag":
		case "dailyflags":
			var strDailyFlags = "dailyflags:";
			if ( aStr.Length < 2 ) {
				foreach( var strKey in MPlayer.instance.dailyflags.GetDataKeys() ) {
					strDailyFlags += "\n    \"" + 
						strKey + "\": \"" + 
						MPlayer.instance.dailyflags.GetString( strKey, string.Empty, true ) + "\"";
				}
			} else {
				for( var i = 1; i < aStr.Length; ++i ) {
					var strKey = aStr[i];
					var strValue = MPlayer.instance.dailyflags.GetString( strKey );
					if ( strValue == null ) {
						strDailyFlags += "\n    \"" + strKey + "\" is not present";
					} else {
						strDailyFlags += "\n    \"" + strKey + "\": \"" + strValue + "\"";
					}
				}
			}
			break;

		// Same listing pattern again, over the permaflags store.
		case "permaflag":
		case "permaflags":
			var strPermaFlags = "permaflags:";
			if( aStr.Length < 2 ) {
				foreach( var strKey in MPlayer.instance.permaflags.GetDataKeys() ) {
					strPermaFlags += "\n    \"" +
						strKey + "\": \"" +
						MPlayer.instance.permaflags.GetString( strKey, string.Empty, true ) + "\"";
				}
			} else {
				for( var i = 1; i < aStr.Length; ++i ) {
					var strKey = aStr[i];
					var strValue = MPlayer.instance.permaflags.GetString( strKey );
					if ( strValue == null ) {
						strPermaFlags += "\n    \"" + strKey + "\" is not present";
					} else {
						strPermaFlags += "\n    \"" + strKey + "\": \"" + strValue + "\"";
					}
				}
			}
			break;

		case "madlib":
		case "ml":
			RunMadlibs( aStr );
			break;

		case "clearinventory":
		case "clearinv":
		case "robme": // :-)
			// Items are cleared outright, while gear keys are kept and their values set to zero.
			MPlayer.instance.items.Clear();
			// Keys are copied into a list first so the gear collection is not changed while its
			// Keys are being enumerated.
			var aryGear = new List<string>();
			foreach( var strGear in MPlayer.instance.gear.Keys ) {
				aryGear.Add( strGear );
			}
			foreach( var strGear in aryGear ) {
				MPlayer.instance.gear[strGear] = 0;
			}
			break;

		case "queue":
		case "queu":
		case "que":
		case "qu":
		case "q":
			break;

		case "achievements":
		case "achievement":
		case "achievemen":
		case "achieveme":
		case "achievem":
		case "achieve":
		case "achiev":
		case "achie":
		case "achi":
		case "ach":
		case "ac":
		case "a":
			// With no subcommand this logs. Subcommands accept the listed prefixes; give and take
			// need a third token and do nothing without one, and any other subcommand is ignored.
			if ( aStr.Length == 1 ) {
				Achievements.LogAchievements();
				break;
			}
			switch( aStr[1].ToLower().Trim() ) {
			case "list": case "lis": case "li": case "l": case "log": case "lo":
				Achievements.LogAchievements();
				break;
			case "clear": case "clea": case "cle": case "cl": case "c":
				Achievements.ClearAchievements();
				break;
			case "give": case "giv": case "gi": case "g":
				if (aStr.Length < 3) break;
				Achievements.GiveAchievement( aStr[2].Trim() );
				break;
			case "take": case "tak": case "ta": case "t": case "remove": case "remov": case "remo": case "rem": case "re": case "r":
				if (aStr.Length < 3) break;
				Achievements.TakeAchievement( aStr[2].Trim() );
				break;
			}
			break;

		case "dlc":
			DLC.ReportAllDLC();
			break;
		}
	}

	/// <summary>
	/// Rejoins the tokens after the command with single spaces. It tries the quoted form first,
	/// then the unquoted form, and otherwise treats the whole text as the storyline.
	/// </summary>
	void RunMadlibs( string[] aStr ) {
		if ( aStr.Length < 2 ) return;

		var strStoryline = string.Empty;
		var strCount = (string)null;

		var strRest = string.Join( " ", aStr, 1, aStr.Length-1 ).Trim();

		var mat = RE_QUOTED_MADLIB.Match( strRest );
		if ( mat.Success ) {
			strStoryline = mat.Groups[0].Value;
			strCount = mat.Groups[1].Value;
		} else {
			mat = RE_UNQUOTED_MADLIB.Match( strRest );
			if ( mat.Success ) {
				strStoryline = mat.Groups[1].Value;
				strCount = mat.Groups[2].Value;
			} else {
				strStoryline = strRest;
			}
		}

		// Defaults to 10 runs unless the count parses, so "ml intro,3" gives storyline "intro" and
		// cRun 3, while "ml intro" keeps 10.
		var cRun = 10;
		var cRunParsed = 0;
		if ( strCount != null && int.TryParse( strCount, out cRunParsed ) ) {
			cRun = cRunParsed;
		}

		for ( var i = 0; i < cRun; ++i ) {
		}
	}

	/// <summary>
	/// Any nonzero result counts as true.
	/// </summary>
	void RunCondition( string strCondition ) {
		var nResult = MExpression.Evaluate( strCondition );
		var f = ( nResult != 0 );
	}

	void RunExpression( string strExpression ) {
		var nResult = MExpression.Evaluate( strExpression );
	}

	/// <summary>
	/// Accepts "name(args)" or "name rest" and always passes at most one argument string.
	/// "give(sword, 2)" gives name "give" with argument "sword, 2"; "give sword 2" gives name
	/// "give" with argument "sword 2".
	/// </summary>
	void RunCommand( string strCommand ) {
		string strName;
		string[] aryArgs = null;

		var mat = RE_COMMAND.Match( strCommand );
		if( mat == null || !mat.Success ) {
			var iSpace = strCommand.IndexOfAny( new[] { ' ', '\t' } );
			aryArgs = null;
			// RunString has already trimmed the text, so any whitespace found is past index 0.
			if ( iSpace > 0 ) {
				aryArgs = new[] { strCommand.Substring( iSpace + 1, strCommand.Length - ( iSpace + 1 ) ) };
				strName = strCommand.Substring( 0, iSpace );
			}
			else {
				strName = strCommand;
			}
		}
		else {
			strName = mat.Groups[1].Value;
			var matArgs = RE_ARGS.Match( strCommand );
			// Regex.Match returns an unsuccessful Match rather than null. When no closing ')' ends
			// the text, Groups[1] is empty, and one empty argument is added.
			if( matArgs != null ) {
				aryArgs = new[] { matArgs.Groups[1].Value };
			}
		}

		var cmd = new MCommand( strName );
		// An unknown command name stops here before any arguments are added or anything runs.
		if ( cmd.op == MCommand.Op.INVALID ) {
			return;
		}

		if( aryArgs != null ) {
			foreach( var strArg in aryArgs ) {
				cmd.AddArg( strArg );
			}
		}

		ScriptContext.DebugRunOneCommand( cmd );
	}

	static DebugOverlay s_instance;

	/// <summary>
	/// Does nothing when there is no overlay or it is already shown; Hide mirrors this.
	/// </summary>
	public static void Show() {
		if ( s_instance == null ) return;
		if ( s_instance.visible ) return;
		s_instance.visible = true;
	}

	public static void Hide() {
		if ( s_instance == null ) return;
		if ( !s_instance.visible ) return;
		s_instance.visible = false;
	}

	public static void SetInteractable( bool fInteractable ) {
		if ( s_instance == null ) return;
		s_instance.interactable = fInteractable;
	}

	/// <summary>
	/// After one frame this moves the caret to the end and sets m_fFixedCursor. Until then the
	/// validator rejects every character, including the keystroke that made the console
	/// interactable.
	/// </summary>
	IEnumerator IenFixCursor() {
		yield return null;
		commandLine.MoveTextEnd( false );
		m_fFixedCursor = true;
	}

	/// <summary>
	/// The setter acts only when the value changes, so the cursor-fix coroutine starts only on a
	/// change from false to true.
	/// </summary>
	bool interactable {
		get { return consoleGroup.interactable; }
		set {
			if ( consoleGroup.interactable == value ) return;
			consoleGroup.interactable = value;

			if ( value ) {
				s_instance.commandLine.ActivateInputField();
				s_instance.m_fFixedCursor = false;
				s_instance.StartCoroutine( s_instance.IenFixCursor() );
			} else {
				s_instance.commandLine.DeactivateInputField();
			}
		}
	}

	bool visible {
		// The getter reads only alpha. The setter changes the object's active state, alpha and
		// raycast blocking together.
		get { return consoleGroup.alpha > 0; }
		set {
			if ( value ) {
				consoleGroup.gameObject.SetActive( true );
				consoleGroup.alpha = 1;
				consoleGroup.blocksRaycasts = true;
			} else {
				consoleGroup.gameObject.SetActive( false );
				consoleGroup.alpha = 0;
				consoleGroup.blocksRaycasts = false;
			}
		}
	}

	public void OnSubmitInput( string strInput ) {
		// Ignores input while hidden, non-interactable, cancelled or inactive. It clears and
		// refocuses the field, records the raw input, even an empty one, then runs it.
		if ( !visible || !interactable || commandLine.wasCanceled || !commandLine.gameObject.activeSelf ) return;

		commandLine.text = String.Empty;
		commandLine.ActivateInputField();
		if ( m_aryStrHistory.Count >= MAX_HISTORY ) {
			m_aryStrHistory.RemoveAt( 0 );
		}
		m_aryStrHistory.Add( strInput );
		m_iStrHistoryScroll = -1;

		RunString( strInput );
	}

	char ChValidateCommandLineInput( string str, int iCh, char ch ) {
		// Returning (char)0 makes the InputField drop the character. A character is accepted only
		// with dev keys allowed, the console visible and interactable, the cursor fix done, no
		// command key held, and the character not a backquote.
		if ( !Controls.allowDevKeys ) return (char)0;
		if ( !interactable ) return (char)0;
		if ( ch == '`' ) return (char)0;
		if ( !m_fFixedCursor ) return (char)0;
		if ( !visible ) return (char)0;
		if ( m_fCommandKeyDown ) return (char)0;
		return ch;
	}
}
