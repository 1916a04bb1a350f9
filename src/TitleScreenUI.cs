/*
 * Controls the title screen's save-state menu and buttons for options and clearing saves. Opening
 * the menu rebuilds one button per save state from a template, and clicking a button starts a new
 * game from that save through a delayed push onto the game's state machine. The options and
 * delete-saves buttons toggle their states on that machine.
 */
using UnityEngine;
using UnityEngine.UI;

public class TitleScreenUI : MonoBehaviour
{
	public GameObject saveStateMenu;
	public GameObject showMenuButton;
	public GameObject clearSavesButton;
	public Transform buttonParent;

	Button m_btnTemplate;

	void Awake()
	{
		saveStateMenu.SetActive(false);
		showMenuButton.SetActive(false);
	}

	void UpdateMenu()
	{
		// destroy old buttons
		while (buttonParent.childCount > 0)
		{
			// Destroy is deferred until the end of the frame, so the child is unparented first;
			// otherwise childCount would not drop and this loop would never end.
			Transform child = buttonParent.GetChild(0);
			child.SetParent(null);
			Destroy(child.gameObject);
		}

		foreach (MSaveState saveState in ModelManager.Instance.savestates.Values)
		{
			Button buttonNew = Instantiate(m_btnTemplate);
			buttonNew.gameObject.SetActive(true);

			// Copied into a per-iteration local so each listener loads its own save id.
			string strSave = saveState.id;
			buttonNew.onClick.AddListener(delegate()
			{
				LoadSavedState(strSave);
			});

			Text textNew = buttonNew.GetComponentInChildren<Text>();
			if (textNew != null)
			{
				textNew.text = saveState.name;
			}

			// Passing false keeps the clone's local layout rather than its world position.
			buttonNew.transform.SetParent(buttonParent, false);
		}
	}

	void LoadSavedState(string strId)
	{
		// A pending "delay" state means a load is already on its way, so repeated clicks are
		// ignored.
		if (WestOfLoathing.instance.state_machine.HasState("delay"))
			return;

		MSaveState savestate = ModelManager.GetSaveState(strId);

		if (savestate == null)
			return;

		// Builds the game from the save and starts gameplay with it after a 0.5 second delay.
		string strState = SavedGame.NewGameFromSaveState(savestate);
		WestOfLoathing.instance.state_machine.Push(new DelayState(new StartGameplayState(strState), 0.5f, false));
	}

	public void ShowSaveStateMenu()
	{
		UpdateMenu();
		saveStateMenu.SetActive(true);
		showMenuButton.SetActive(false);
	}

	public void HideSaveStateMenu()
	{
		saveStateMenu.SetActive(false);
		showMenuButton.SetActive(true);
	}

	public void ClearSaves()
	{
		// Pushes the state when absent and pops it only when IsState reports it; if it exists but
		// IsState is false, nothing happens. Options below works the same way.
		if (!WestOfLoathing.instance.state_machine.HasState("delete_saves"))
		{
			WestOfLoathing.instance.state_machine.Push(new DeleteSavesState());
		}
		else if (WestOfLoathing.instance.state_machine.IsState("delete_saves"))
		{
			WestOfLoathing.instance.state_machine.Pop("delete_saves");
		}
	}

	public void Options()
	{
		if (!WestOfLoathing.instance.state_machine.HasState("options"))
		{
			WestOfLoathing.instance.state_machine.Push(new OptionsState());
		}
		else if (WestOfLoathing.instance.state_machine.IsState("options"))
		{
			WestOfLoathing.instance.state_machine.Pop("options");
		}
	}
}
