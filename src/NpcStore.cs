using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The store panel: the current store's stock and the player's sellable items. A click shows an
/// item and its price; a double-click or the trade button buys it (its buy value in meat) or sells
/// it (its sell value), moving one of it between the store and the player.
/// </summary>
public class NpcStore : MonoBehaviour
{
	public Action onClose;

	public InventoryItem itemPrefab;
	public Transform stockParent;
	public Transform sellParent;
	public Text descriptionText;
	public Text meatText;
	public Button tradeButton;
	public Button closeButton;

	MItem m_itemSelected;
	bool m_fSelectedIsStock;
	List<GameObject> m_aryGobj = new List<GameObject>();

	void Awake()
	{
		closeButton.onClick.AddListener(() => { if (onClose != null) onClose(); });
		tradeButton.onClick.AddListener(() => Trade(m_itemSelected, m_fSelectedIsStock));
		Refresh();
	}

	void Refresh()
	{
		foreach (GameObject gobj in m_aryGobj) {
			Destroy(gobj);
		}
		m_aryGobj.Clear();
		Select(null, false);

		MPlayer player = MPlayer.instance;
		Store store = Store.current;
		if (store != null) {
			foreach (MItem item in store.items.Values) {
				AddRow(stockParent, item, true);
			}
		}
		foreach (MItem item in player.items.Values) {
			if (item.sellValue > 0 && !FIsCursedGear(item)) {
				AddRow(sellParent, item, false);
			}
		}
		meatText.text = player.meat.ToString();
	}

	void AddRow(Transform parent, MItem item, bool fStock)
	{
		InventoryItem ii = Instantiate(itemPrefab, parent);
		ii.name = (fStock ? "buy_" : "sell_") + item.id;
		ii.item = item;
		ii.invid = item.invid;
		// A negative stock quantity is an endless supply, shown without a count.
		ii.quantity = item.quantity < 0 ? 1 : item.quantity;
		string strIcon = item.GetString("icon", null, false);
		if (strIcon != null) {
			ii.sprite = SpriteLoader.SpriteForName(strIcon);
		}
		ii.onClick = r => Select(r.item, fStock);
		ii.onDoubleClick = r => Trade(r.item, fStock);
		m_aryGobj.Add(ii.gameObject);
	}

	void Select(MItem item, bool fStock)
	{
		m_itemSelected = item;
		m_fSelectedIsStock = fStock;
		if (item == null) {
			descriptionText.text = "";
		} else if (fStock) {
			descriptionText.text = item.StrFullDescriptionStoreNoSellValue() + "\n\n<b>Price: " + item.buyValue + " Meat</b>";
		} else {
			descriptionText.text = item.StrFullDescriptionStore();
		}
	}

	static bool FIsCursedGear(MItem item)
	{
		foreach (KeyValuePair<string, int> kvp in MPlayer.instance.gear) {
			if (kvp.Value == item.invid && MPlayer.instance.FIsSlotCursed(kvp.Key)) {
				return true;
			}
		}
		return false;
	}

	void Trade(MItem item, bool fBuy)
	{
		MPlayer player = MPlayer.instance;
		Store store = Store.current;
		if (item == null || store == null) {
			return;
		}
		if (fBuy) {
			if (!player.FTrySubtractMeat(item.buyValue)) {
				return;
			}
			player.AddItem(item, 1, TFN.Nil);
			store.RemoveItem(item.invid, 1);
			SoundPlayer.instance.PlayUISound(UISound.STOREBUYITEM);
		} else {
			player.AddMeat(item.sellValue);
			store.AddItem(item, 1);
			player.RemoveItem(item.invid, 1);
			SoundPlayer.instance.PlayUISound(UISound.STORESELLITEM);
		}
		Refresh();
	}
}
