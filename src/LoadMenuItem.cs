/*
 * Shows one saved game in the load menu and runs its delete flow. SetSave loads the file and runs
 * the "ui_charslot" script with HandleSaveFile as its command handler, which gathers the script's
 * SAY lines into a shared builder that becomes the label. The delete toggle enables the delete
 * button, OnDelete opens a confirm dialog, and OnConfirmDelete either passes this item to onDelete
 * or turns the toggle back off.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;

public class LoadMenuItem : MonoBehaviour {
	private const string DESCRIBE_SAVE_FILE_SCRIPT = "ui_charslot";
	
	// --------------------------------------------------------------------------------------
	// Public Properties
	
	public bool selected {
		set {
			if (selectedIndicator != null) {
				selectedIndicator.SetActive(value);
			}
		}
	}
	
	public string text {
		get { return textText.text; }
		set { textText.text = value; }
	}
	
	public string saveFile {
		get;
		private set;
	}
	
	// --------------------------------------------------------------------------------------
	// Script Handling

	private bool HandleSaveFile(MEvalContext ectx, MCommand cmd) {
		// Only SAY is handled here and each SAY string goes on its own line, so SAY "A" then SAY
		// "B" yields "A\nB"; any other op returns false.
		switch (cmd.op) {
			case MCommand.Op.SAY: {
				string str = cmd.StrArgSay(string.Empty);
				if (m_strb == null) {
					m_strb = new StringBuilder(str);
				} else {
					m_strb.Append('\n');
					m_strb.Append(str);
				}
			} break;
            default:
                return false;
		}
		
		return true;
	}
	
	public void SetSave(string strFile) {
        // On a failed load the method returns before saveFile, the label or the portrait are
        // touched.
        if (!SavedGame.LoadFileNoTeleport(strFile)) {
			return;
		}

		saveFile = strFile;

		ScriptContext s = new ScriptContext(DESCRIBE_SAVE_FILE_SCRIPT, MPlayer.instance, null, null, false);
		s.handleCommand = HandleSaveFile;
		s.Run();
		
		// Clearing the builder after use makes the next SetSave start empty; if the script said
		// nothing, the player's name is used as the label.
		if (m_strb != null) {
			text = m_strb.ToString();
			m_strb = null;
		} else {
			text = MPlayer.instance.name;
		}
		// The GameObject's name is the one OnDelete puts into the confirm message.
		name = MPlayer.instance.name;
		portrait.ConfigureForPlayer();
	}
	
	// --------------------------------------------------------------------------------------
	// UI Event Handling
	
    public void OnToggleDelete(bool f) {
		if (!m_fCancellingDelete) {
			SoundPlayer.instance.PlayUISound(f ? UISound.DELETECHARCHECK : UISound.DELETECHARCANCEL);
		}
		deleteButton.interactable = f;
	}
	
	public void OnDelete() {
		GameStateMachine sm = WestOfLoathing.instance.state_machine;
		// Skips the push while a "confirm" state exists, so a second dialog is not stacked.
		if (!sm.HasState("confirm")) {
			SoundPlayer.instance.PlayUISound(UISound.DELETECHARBUTTON);
			sm.Push(new ConfirmState("Delete this saved game?", 
								"This character, " + name + ", will be GONE! You can't undo this!", 
								"Yes", "No",
								OnConfirmDelete));
		}
	}

	private void OnConfirmDelete(bool f) {
		if (f) {
			SoundPlayer.instance.PlayUISound(UISound.DELETECHARCONFIRM);
			if (onDelete != null) {
				onDelete(this);
			}
		}
		else {
			SoundPlayer.instance.PlayUISound(UISound.DELETECHARCANCEL);
			// The flag is held only while the toggle is reset, so OnToggleDelete skips its sound
			// if this change reaches it, since the cancel sound already played.
			m_fCancellingDelete = true;
			deleteToggle.isOn = false;
			m_fCancellingDelete = false;
		}
	}

	// Attributes
	public Button selectButton;
	public Toggle deleteToggle;
	public Button deleteButton;
	public Text textText;
	public PortraitBuilder portrait;
	public GameObject selectedIndicator;
	public Action<LoadMenuItem> onDelete;
	
	// State
	StringBuilder m_strb;
	bool m_fCancellingDelete;
}
