/*
 * Opens the inventory prefab over the UI, pausing the world clock and pushing a blur until the
 * panel's close event pops the state. OnPop undoes both in reverse order.
 */
using UnityEngine;

public class InventoryState : MenuOverlayState
{
	public const string NAME = "inventory";

	Inventory m_inventory;

	public InventoryState() : base("inventory", GameStateFlags.AllowDebugOverlay)
	{
	}

	public override void OnPush()
	{
		m_inventory = Instantiate(Resources.Load<Inventory>("prefabs/ui/inventory"));
		m_inventory.transform.SetParent(UI.instance.transform, false);
		m_inventory.onClose += OnClose;
		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();
		Popup.instance.ForceUntrigger();
		SoundPlayer.instance.PlayUISound(UISound.INVENTORYOPEN);
	}

	public override void OnUpdate()
	{
		// Skips the base overlay update while an inventory popup is triggered.
		if (InventoryPopup.instance != null && InventoryPopup.instance.isTriggered) {
			return;
		}
		base.OnUpdate();
	}

	public override void OnPop()
	{
		SoundPlayer.instance.PlayUISound(UISound.INVENTORYCLOSE);
		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);
		m_inventory.OnClose();
		Destroy(m_inventory.gameObject);
	}

	public override void OnClose()
	{
		PopSelf();
	}
}
