/*
 * Shows the journal with the world clock paused and a blur pushed. Its close event pops the state,
 * and OnPop removes the blur, the pause and the prefab.
 */
using UnityEngine;

public class JournalState : MenuOverlayState
{
	public const string NAME = "journal";

	Journal m_journal;

	public JournalState() : base("journal", GameStateFlags.AllowDebugOverlay)
	{
	}

	public override void OnPush()
	{
		m_journal = Instantiate(Resources.Load<Journal>("prefabs/ui/journal"));
		m_journal.transform.SetParent(UI.instance.transform, false);
		m_journal.onClose += OnClose;
		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();
	}

	public override void OnPop()
	{
		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);
		Destroy(m_journal.gameObject);
	}

	public override void OnClose()
	{
		PopSelf();
	}
}
