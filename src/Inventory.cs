using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory panel: the player's unequipped items under the chosen filter, one row per gear
/// slot, and the selected item's description with its use and equip buttons. A double-click on an
/// item equips it; on a gear slot, empties it. Using an item runs its "use" script (an invpopup
/// state opens the inventory popup).
/// </summary>
public class Inventory : MonoBehaviour
{
	public enum Style { Names, NoNames }

	[Serializable]
	public class FilterDesc
	{
		public Sprite icon;
		public string category;	// items of this category; empty shows every item
	}

	// Saved on the player only while saveInventoryOptions is on.
	const string KEY_STYLE = "inventory_style";
	const string KEY_FILTER = "inventory_filter";

	public Action onClose;

	public FilterDesc[] filters;
	public InventoryFilterButton filterButtonPrefab;
	public Transform filterParent;
	public InventoryItem itemPrefab;
	public Transform itemParent;
	public InventoryGear gearPrefab;
	public Transform gearParent;
	public InventoryUseItemButton useButtonPrefab;
	public Transform useButtonParent;
	public Text descriptionText;
	public Text statsText;
	public Text meatText;
	public Button styleButton;
	public Button closeButton;

	Style m_style;
	int m_iFilter;
	MItem m_itemSelected;
	bool m_fUsing;
	List<GameObject> m_aryGobjRow = new List<GameObject>();
	List<GameObject> m_aryGobjUse = new List<GameObject>();

	void Awake()
	{
		m_style = (Style)MPlayer.instance.GetInt(KEY_STYLE, 0, false);
		m_iFilter = MPlayer.instance.GetInt(KEY_FILTER, 0, false);
		for (int i = 0; i < filters.Length; i++) {
			InventoryFilterButton ifb = Instantiate(filterButtonPrefab, filterParent);
			ifb.name = "filter_" + (string.IsNullOrEmpty(filters[i].category) ? "all" : filters[i].category);
			ifb.filter = filters[i];
			int iFilter = i;
			ifb.onClick = b => { m_iFilter = iFilter; Refresh(); };
		}
		styleButton.onClick.AddListener(() => { m_style = m_style == Style.NoNames ? Style.Names : Style.NoNames; Refresh(); });
		closeButton.onClick.AddListener(() => { if (onClose != null) onClose(); });
		Refresh();
	}

	void Update()
	{
		// Once a used item's popup has closed, show what its script changed.
		if (m_fUsing && (InventoryPopup.instance == null || !InventoryPopup.instance.isTriggered)) {
			m_fUsing = false;
			Refresh();
		}
	}

	void Refresh()
	{
		foreach (GameObject gobj in m_aryGobjRow) {
			Destroy(gobj);
		}
		m_aryGobjRow.Clear();

		MPlayer player = MPlayer.instance;
		FilterDesc fd = m_iFilter < filters.Length ? filters[m_iFilter] : null;
		List<MItem> aryItem = new List<MItem>();
		foreach (MItem item in player.items.Values) {
			if (!player.gear.ContainsValue(item.invid) && (fd == null || string.IsNullOrEmpty(fd.category) || item.cat == fd.category)) {
				aryItem.Add(item);
			}
		}
		aryItem.Sort((a, b) => MItem.NCmpAlphaSort(a.name, b.name));
		foreach (MItem item in aryItem) {
			InventoryItem ii = Instantiate(itemPrefab, itemParent);
			ii.name = item.id;
			ii.item = item;
			ii.invid = item.invid;
			ii.quantity = item.quantity;
			ii.isNew = item.isNew;
			ii.style = m_style;
			string strIcon = item.GetString("icon", null, false);
			if (strIcon != null) {
				ii.sprite = SpriteLoader.SpriteForName(strIcon);
			}
			ii.onClick = r => Select(r.item);
			ii.onDoubleClick = r => Equip(r.item);
			m_aryGobjRow.Add(ii.gameObject);
		}

		foreach (KeyValuePair<string, int> kvp in player.gear) {
			InventoryGear ig = Instantiate(gearPrefab, gearParent);
			ig.name = "slot_" + kvp.Key;
			ig.slot = kvp.Key;
			ig.invid = kvp.Value;
			ig.item = player.ItemGetGear(kvp.Key);
			ig.isNew = ig.item != null && ig.item.isNew;
			ig.onClick = g => Select(g.item);
			ig.onDoubleClick = g => Unequip(g.slot);
			m_aryGobjRow.Add(ig.gameObject);
		}

		statsText.text = player.StrInventoryStats();
		meatText.text = player.meat.ToString();
		Select(m_itemSelected != null && player.items.ContainsKey(m_itemSelected.invid) ? m_itemSelected : null);
	}

	void Select(MItem item)
	{
		m_itemSelected = item;
		descriptionText.text = item == null ? "" : item.StrFullDescription();
		foreach (GameObject gobj in m_aryGobjUse) {
			Destroy(gobj);
		}
		m_aryGobjUse.Clear();
		string strScript = item == null ? null : item.GetString("use", null, false);
		if (!string.IsNullOrEmpty(strScript)) {
			AddUseButton("use", item.GetString("usetext", "Use", false), strScript, Use);
		}
		// Gear also equips (or empties its slot) with one click on its button.
		if (item != null && item.cat == "gear") {
			bool fWorn = MPlayer.instance.gear.ContainsValue(item.invid);
			AddUseButton(fWorn ? "unequip" : "equip", fWorn ? "Unequip" : "Equip", item.slot, s => { if (fWorn) Unequip(s); else Equip(item); });
		}
	}

	void AddUseButton(string strName, string strCaption, string strScript, Action<string> onClick)
	{
		InventoryUseItemButton btn = Instantiate(useButtonPrefab, useButtonParent);
		btn.name = strName;
		btn.caption = strCaption;
		btn.script = strScript;
		btn.onClick = onClick;
		m_aryGobjUse.Add(btn.gameObject);
	}

	void Use(string strScript)
	{
		ScriptContext ctx = new ScriptContext(strScript, MPlayer.instance, Waa.instance == null ? null : Waa.instance.waa, m_itemSelected, true);
		ctx.evalContext.AddNamespace("item", m_itemSelected);
		m_fUsing = true;
		ctx.Run();
	}

	void Equip(MItem item)
	{
		MPlayer player = MPlayer.instance;
		if (item.cat != "gear" || !player.gear.ContainsKey(item.slot) || player.FIsSlotCursed(item.slot)) {
			return;
		}
		player.EquipItem(item.slot, item.invid);
		SoundPlayer.ButtonClick();
		Refresh();
	}

	void Unequip(string strSlot)
	{
		if (MPlayer.instance.FIsSlotCursed(strSlot)) {
			return;
		}
		MPlayer.instance.UnequipItem(strSlot);
		SoundPlayer.ButtonClick();
		Refresh();
	}

	/// <summary>
	/// Called by InventoryState as the panel closes: items seen are no longer new, and the style
	/// and filter are kept if the player wants them kept.
	/// </summary>
	public void OnClose()
	{
		MPlayer player = MPlayer.instance;
		player.hasNewItems = false;
		if (player.saveInventoryOptions) {
			player.SetInt(KEY_STYLE, (int)m_style);
			player.SetInt(KEY_FILTER, m_iFilter);
		}
	}
}
