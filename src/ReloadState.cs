using UnityEngine;

/// <summary>
/// Pauses the console clock and forces dialogs off for one frame, then reloads the game data
/// (unless told False) and pops; it runs in the background too.
/// </summary>
public class ReloadState : GameState
{
	public const string NAME = "reload";

	TFN m_tfnReloadJson;
	TFN m_tfnReloadSprites;
	TFN m_tfnReloadSounds;

	public ReloadState(TFN tfnReloadJson, TFN tfnReloadSprites, TFN tfnReloadSounds) : base("reload", GameStateFlags.RunApplicationInBackground)
	{
		m_tfnReloadJson = tfnReloadJson;
		m_tfnReloadSprites = tfnReloadSprites;
		m_tfnReloadSounds = tfnReloadSounds;
	}

	public override void OnPush()
	{
		ClockState.PushPause(ClockState.Clock.Console);
		// force any talking or yelling to end immediately
		if (Dialog.instance != null) {
			Dialog.instance.ForceUntrigger();
		}
		if (Popup.instance != null) {
			Popup.instance.ForceUntrigger();
		}
	}

	public override void OnUpdate()
	{
		if (m_tfnReloadJson != TFN.False) {
			ModelLoader.Instance.LoadLocal();
		}
		PopSelf();
	}

	public override void OnPop()
	{
		ClockState.PopPause(ClockState.Clock.Console);
	}
}
