/*
 * Shows the NPC store with the world clock paused, a blur and an open sound. The store's close
 * event pops the state, and OnPop plays the close sound and undoes the pause and blur.
 */
using UnityEngine;

public class StoreState : MenuOverlayState
{
	public const string NAME = "store";

	NpcStore m_npcstore;

	public StoreState() : base("store", GameStateFlags.AllowDebugOverlay)
	{
	}

	public override void OnPush()
	{
		m_npcstore = Instantiate(Resources.Load<NpcStore>("prefabs/ui/npc_store"));
		m_npcstore.transform.SetParent(UI.instance.transform, false);
		m_npcstore.onClose += OnCloseUI;
		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();
		SoundPlayer.instance.PlayUISound(UISound.STOREOPEN);
	}

	public override void OnPop()
	{
		SoundPlayer.instance.PlayUISound(UISound.STORECLOSE);
		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);
		Destroy(m_npcstore.gameObject);
	}

	void OnCloseUI()
	{
		PopSelf();
	}
}
