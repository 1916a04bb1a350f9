/*
 * Waits until the UI fader is on, then starts gameplay from the latest save; pops itself if there
 * is none.
 */
using UnityEngine;

public class LoadLastSavedState : GameState
{
	public LoadLastSavedState() : base("load_last_saved", GameStateFlags.FadeUI)
	{
	}

	public override void OnUpdate()
	{
		string strLastSaved = SavedGame.StrLastSaved();
		if (!string.IsNullOrEmpty(strLastSaved)) {
			if (FadeState.instance.uiFader.isOn) {
				WestOfLoathing.instance.StartGameplay(strLastSaved);
			}
		}
		else {
			PopSelf();
		}
	}
}
