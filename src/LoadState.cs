/*
 * Shows the load menu with the last save preselected and pops on its back button.
 */
using UnityEngine;

public class LoadState : MenuOverlayState
{
	LoadMenu m_loadmenu;

	public LoadState() : base("load", GameStateFlags.PauseWorld | GameStateFlags.BlurWorld)
	{
	}

	public override void OnPush()
	{
		m_loadmenu = Instantiate(Resources.Load<LoadMenu>("prefabs/ui/load_menu"));
		m_loadmenu.transform.SetParent(UI.instance.transform, false);
		m_loadmenu.TrySelectSaveFile(SavedGame.StrLastSaved());
		m_loadmenu.onButton += OnButton;
	}

	public override void OnUpdate()
	{
		// An empty save list leaves nothing to choose, so the state pops itself at once.
		if (m_loadmenu.contentParent.childCount == 0) {
			PopSelf();
			return;
		}
		base.OnUpdate();
	}

	public override void OnPop()
	{
		Destroy(m_loadmenu.gameObject);
	}

	/// <summary>
	/// Button names other than back are only logged.
	/// </summary>
	void OnButton(string str)
	{
		switch (str) {
		case "back":
			PopSelf();
			break;
		default:
			Debug.Log("LoadState: unhandled button [" + str + "]");
			break;
		}
	}
}
