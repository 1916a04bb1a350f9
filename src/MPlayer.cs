using System;
using System.Text;
using System.Collections.Generic;

public class MPlayer : MData {

	public MData dailyflags;
	public MData permaflags;					// Flags that always persist, no matter what.
	public Dictionary<int, MItem> items;
	public Dictionary<string, int> gear;
	public Dictionary<string, int> effects;		// "combat" type effects, like a "shield"
	public Dictionary<string, int> skills;
	public HashSet<string> propertyNames;
	public Dictionary<string, Store> stores;
	static MPlayer s_player;

	private const string KEY_MARKUSED_PREFIX = "_used_";

	// These are ScriptLocation ids that are common to everything in the game. If you change these, they need to match
	// in the player save files. (A version upgrade process could rename them.)
	//
	private const string CHARSHEET_STATS_SCRIPT = "ui_playerstats";
	private const string INVENTORY_STATS_SCRIPT = "ui_playerstats_inv";

	// These are flags that are specific to the game; make sure these match in the ScriptLocation files!
	//
	public const string KEY_DAILYFLAGS = "dailyflags";
	public const string KEY_PERMAFLAGS = "permaflags";
	public const string KEY_LOCATION = "location";
	public const string KEY_AUTO_LEVEL = "auto_level";
	public const string KEY_XP = "xp";
	public const string KEY_CLASS_STAT = "class_stat";
	public const string KEY_NEW_MAP_LOCATIONS = "new_map_locations";
	public const string KEY_UNVISITED_MAP_LOCATIONS = "unvisited_map_locations";
	public const string KEY_PREFIX_MAP_LOCATION = "map_";
	public const string KEY_PARDNER_INDEX = "pardner";
	public const string KEY_PARDNER_LEVEL = "pardnerlevel";
	public const string KEY_PARDNER_POSITION = "pardnercombatposition";
	public const string KEY_HORSE_INDEX = "horse";
	public const string KEY_AUTO_LEVEL_SKILL = "_autolevelskill_";
	public const string KEY_AUTO_LEVEL_LAST_XP = "_autolevellastxp_";
	public const string KEY_DIALOG_SPEED = "__dialog_speed__";
	public const string KEY_COMBAT_SPEED = "__combat_speed__";
	public const string KEY_SFX_LEVEL = "sfxlevel";
	public const string KEY_MUSIC_LEVEL = "musiclevel";
	public const string KEY_COMBAT_AUDIO_DISABLED = "combataudiodisabled";
	private const string KEY_NERD_MODE = "nerdmode";
	public const string KEY_DIALOGSTATE = "dialog_state";
	private const string KEY_FINISHED_TUTORIAL = "finishedtutorial";
	private const string KEY_SHOW_COMBAT_GRID = "showcombatgrid";

	// Don't save inventory options unless this is true
	private const string KEY_DONT_SAVE_INVENTORY_OPTIONS = "dontsaveinventoryoptions";
	// Use best font mode (tt for old syst, otf for android)
	private const string KEY_BEST_FONT_MODE = "bestfontmode";

	// How much meat this player gets from anything. (It's a bonus because we want to add some meat at the top of the combat chain.)
	private const string KEY_MEAT_BONUS = "meatbonus";

	// Map gesturing prefixes. Be sure you don't re-use these for flags!
	private const string KEY_MOVABLE_MAP_ICON_PREFIX = "_movable_map_icon_";

	// Key to the current set of gear in a cursed slot, if any.
	private const string KEY_CURSED_SLOT_PREFIX = "cursed_";

	// For displaying time played (in hours, minutes, seconds).
	private const string KEY_TIME_PLAYED = "timeplayed";
	private const string KEY_SECONDS_PLAYED = "secondsplayed";
	private bool m_fHasNewItems;

	// Returns the player that always exists in memory.
	//
	public static MPlayer instance {
		get {
			if (s_player == null) {
				s_player = new MPlayer();
			}
			return s_player;
		}
	}

	public MPlayer() : base(MData.Category.PLAYER, "PLAYER") {
		permaflags = new MData(MData.Category.FLAGS, KEY_PERMAFLAGS);
		// Permanent flags keep zero values, so a setting saved as 0 is not lost.
		permaflags.removeZeroes = false;
		Clear();
	}

	// Xp doesn't have to go to zero!
	//
	public int xp {
		get { return GetInt(KEY_XP, 0, false); }
	}

	// Class stat is a flag which decides some behaviors based on class
	// (e.g., which stat determines max HP)
	//
	public string classStat {
		get { return GetString(KEY_CLASS_STAT, string.Empty, false); }
	}

	public int level {
		get { return GetInt("level", 0, false); }
	}

	public int meat {
		get { return GetInt("meat", 0, false); }
	}

	// Some clothing or effects, ie lucky the Lone Marshall star, makes you get a little meat from anything.
	//
	public int meatbonus {
		get { return GetInt(KEY_MEAT_BONUS, 0, false); }
	}

	public Gender gender {
		get { return (Gender)GetInt("gender", 0, false); }
	}

	public string pardnerId {
		get {
			int index = GetInt(KEY_PARDNER_INDEX, 0, false);
			if (index < 1) {
				return null;
			}
			MBucket bucket = ModelManager.GetBucket("pardners");
			if (bucket == null) {
				return null;
			}
			if (index > bucket.lines.Count) {
				return null;
			}
			// The index is 1-based into the pardners bucket; 0 or out of range gives null.
			return bucket.lines[index - 1];
		}
	}

	public int pardnerIndex {
		get { return GetInt(KEY_PARDNER_INDEX, 0, false); }
	}

	/// <summary>
	/// The pardner's level. Defaults to zero if not visible?
	/// </summary>
	/// <value>The pardner level.</value>
	public int pardnerLevel {
		get { return GetInt(KEY_PARDNER_LEVEL, 0, false); }
	}

	public int pardnerPosition {
		get { 
			return GetInt(KEY_PARDNER_POSITION, 1, false);
		}
	}

	public string horseId {
		get {
			MBucket bucket = ModelManager.GetBucket("horses");
			if (bucket == null) {
				return null;
			}
			for (int iLine = 0; iLine < bucket.lines.Count; iLine++) {
				string key = bucket.lines[iLine];
				// The first horse whose flag is set wins, in bucket order.
				if (GetBool(key, false, false)) {
					return key;
				}
			}
			return null;
		}
	}

	public int horseIndex {
		get { return GetInt(KEY_HORSE_INDEX, 0, false); }
	}

	public string StrMovableMapIconCoords(string strWaaid) {
		string strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		return GetString(strKey, null, false);
	}

	public void SetMovableMapIconCoords(string strWaaid, string strCoords) {
		string strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		SetString(strKey, strCoords);
	}

	public float dialogSpeed {
		get { return permaflags.GetFloat(KEY_DIALOG_SPEED, 1, false); }
		set { permaflags.SetFloat(KEY_DIALOG_SPEED, value); }
	}

	public float combatSpeed {
		get { return permaflags.GetFloat(KEY_COMBAT_SPEED, 1, false); }
		set { permaflags.SetFloat(KEY_COMBAT_SPEED, value); }
	}

	public bool nerdMode {
		get { return GetBool(KEY_NERD_MODE, false, false); }
		set { SetBool(KEY_NERD_MODE, value); }
	}

	public bool showCombatGrid {
		get { return GetBool(KEY_SHOW_COMBAT_GRID, false, false); }
		set { SetBool(KEY_SHOW_COMBAT_GRID, value); }
	}

	public bool saveInventoryOptions {
		get { return !GetBool(KEY_DONT_SAVE_INVENTORY_OPTIONS, false, false); }
		set { SetBool(KEY_DONT_SAVE_INVENTORY_OPTIONS, !value); }
	}

	public bool bestFontMode {
		get { return GetBool(KEY_BEST_FONT_MODE, false, false); }
		set { SetBool(KEY_BEST_FONT_MODE, value); }
	}

	public int sfxLevel {
		get { return permaflags.GetInt(KEY_SFX_LEVEL, 100, false); }
		set { permaflags.SetInt(KEY_SFX_LEVEL, value); }
	}

	public int musicLevel {
		get { return permaflags.GetInt(KEY_MUSIC_LEVEL, 100, false); }
		set { permaflags.SetInt(KEY_MUSIC_LEVEL, value); }
	}

	public bool combatAudioDisabled {
		get { return permaflags.GetBool(KEY_COMBAT_AUDIO_DISABLED, false, false); }
		set { permaflags.SetBool(KEY_COMBAT_AUDIO_DISABLED, value); }
	}

	// player has finished tutorial if this value has been set in some state sometime in the past
	public bool finishedTutorial {
		get { return GetBool(KEY_FINISHED_TUTORIAL, false, false); }
	}

	/// <summary>
	/// Gets a value indicating whether this player levels up automatically.
	/// </summary>
	/// <value><c>true</c> if auto level; otherwise, <c>false</c>.</value>
	public bool autoLevel {
		get { return GetBool(KEY_AUTO_LEVEL, false, false); }
		set { SetBool(KEY_AUTO_LEVEL, value); }
	}

	/// <summary>
	/// Determines whether this is a feature the user is allowed to enable and disable.
	/// </summary>
	/// <returns><c>true</c> if this instance has option the specified strOption; otherwise, <c>false</c>.</returns>
	/// <param name="strOption">String option.</param>
	public bool FHasOption(string strOption) {
		return GetBool("option_" + strOption, false, false);
	}

	/// <summary>
	/// Gets whether the user has seen this option yet.
	/// </summary>
	/// <returns><c>true</c>, if seen option, false if this is new, <c>false</c> otherwise.</returns>
	/// <param name="strOption">String option.</param>
	public bool FHasSeenOption(string strOption) {
		return !GetBool("option_new_" + strOption, false, false);
	}

	/// <summary>
	/// Sets the option to no longer be flagged as new.
	/// </summary>
	/// <param name="strOption">String option.</param>
	public void SetHasSeenOption(string strOption) {
		SetBool("option_new_" + strOption, false);
	}

	/// <summary>
	/// Formats seconds as hours:minutes:seconds with unbounded hours; e.g. 3725 gives "01:02:05".
	/// </summary>
	private string FormatTime(int n) {
		int dSec = n % 60;
		int dMin = (n / 60) % 60;
		int dHour = (n / 3600);
		return string.Format("{0:d2}:{1:d2}:{2:d2}", dHour, dMin, dSec);
	}

	public int secondsPlayed {
		get { return GetInt(KEY_SECONDS_PLAYED, 0, false); }
	}

	public void AccumulateTimePlayed(int dN) {
		int cSec = secondsPlayed;
		cSec += dN;
		SetInt(KEY_SECONDS_PLAYED, cSec);
		UpdateTimePlayed(cSec);
	}

	private void UpdateTimePlayed(int n) {
		string str = FormatTime(n);
		SetString(KEY_TIME_PLAYED, str);
	}

	public string timePlayed {
		get {
			string str = GetString(KEY_TIME_PLAYED, null, false);
			if (!string.IsNullOrEmpty(str)) {
				return str;
			}

			// MPlayer.AccumulateTimePlayed hasn't been called yet.
			str = FormatTime(0);
			return str;
		}
	}

	public override void Clear() {
		base.Clear();
		dailyflags = new MData(MData.Category.FLAGS, KEY_DAILYFLAGS);
		items = new Dictionary<int, MItem>();
		gear = new Dictionary<string, int>();
		effects = new Dictionary<string, int>();
		skills = new Dictionary<string, int>();
		stores = new Dictionary<string, Store>();
		propertyNames = new HashSet<string>();
		// Rewrites the formatted play time from the stored seconds so timePlayed has a value after
		// clearing.
		AccumulateTimePlayed(0);
	}

	//! There's a data member for this basically used for debugging in the player stats screen. (It's rarely used).
	//
	public IEnumerable<string> flags {
		get {
			foreach (string key in data.Keys) {
				yield return key;
			}
		}
	}

	// -------------------------------------------------------------------------

	/// <summary>
	/// Sets the current location by waa id.
	/// </summary>
	/// <param name="waaid">Waaid.</param>
	public void SetLocation(string waaid) {
		SetString(KEY_LOCATION, waaid);
	}

	/// <summary>
	/// Gets the current location as a waaid.
	/// </summary>
	/// <value>The location.</value>
	public string location {
		get	{ return GetString(KEY_LOCATION, null, false); }
	}

	public bool FIsSlotCursed(string strSlot) {
		string strKey = KEY_CURSED_SLOT_PREFIX + strSlot;
		return GetBool(strKey, false, false);
	}

	// -------------------------------------------------------------------------

	public void AddEffect(string str) {
		int n;
		effects.TryGetValue(str, out n);
		effects[str] = n + 1;
	}

	public void RemoveEffect(string str) {
		effects.Remove(str);
	}

	public void RemoveAllEffects() {
		effects.Clear();
	}

	public bool hasNewMapLocations {
		get { return HasKey(KEY_NEW_MAP_LOCATIONS); }
	}

	public void ClearNewMapLocations() {
		RemoveKey(KEY_NEW_MAP_LOCATIONS);
	}

	public bool FTryMapUnlock(string strName) {
		string strKey = KEY_PREFIX_MAP_LOCATION + strName;
		if (GetBool(strKey, false, false)) {
			// This map location has already been unlocked.
			return false;
		}
		SetInt(strKey, 1);
		AddToArray(KEY_NEW_MAP_LOCATIONS, strName);
		AddToArray(KEY_UNVISITED_MAP_LOCATIONS, strName);
		return true;
	}

	public void SetMapLocationVisited(string strName) {
		List<string> arr = GetArray(KEY_UNVISITED_MAP_LOCATIONS);
		if (arr.Remove(strName)) {
			SetArray(KEY_UNVISITED_MAP_LOCATIONS, arr);
		}
	}

	// -------------------------------------------------------------------------

	public void EquipItem(string strSlot, int invid) {
		// Only slots already in the gear table can be equipped or emptied; unknown slot names are
		// ignored.
		if (!gear.ContainsKey(strSlot)) {
			return;
		}
		gear[strSlot] = invid;
	}

	public void UnequipItem(string strSlot) {
		if (!gear.ContainsKey(strSlot)) {
			return;
		}
		gear[strSlot] = 0;
	}

	// The moment any new items are acquired, this flag flips. From then on, all subsequent items are new.
	//
	public bool hasNewItems {
		get { return m_fHasNewItems; }
		set {
			// Turning it off clears isNew on every held item; setting the same value does nothing.
			if (m_fHasNewItems == value) {
				return;
			}
			m_fHasNewItems = value;
			if (!m_fHasNewItems) {
				 // Turning this off is how we mark the items as not new.
				foreach (MItem itm in items.Values) {
					itm.isNew = false;
				}
			}
		}
	}

	// Equips newly acquired gear when asked to. Nil only equips it into an empty, uncursed slot.
	//
	private void HandleEquipPreference(MItem item, int invid, TFN tfnEquip) {
		// True always equips; Nil equips only into an empty slot; False never does. Cursed slots
		// are never changed.
		if (tfnEquip == TFN.False) {
			return;
		}
		if (item.cat != "gear") {
			return;
		}
		string strSlot = item.slot;
		if (string.IsNullOrEmpty(strSlot)) {
			return;
		}
		if (FIsSlotCursed(strSlot)) {
			return;
		}
		int invidCur;
		if (tfnEquip == TFN.Nil && gear.TryGetValue(strSlot, out invidCur) && invidCur != 0) {
			return;
		}
		EquipItem(strSlot, invid);
	}

	// -------------------------------------------------------------------------

	private void OnAcquire(MItem item) {
		// Three spellings of the script key are tried in this order, and the first non-empty one
		// wins.
		string strScript = item.GetString("onacquire", null, false);
		if (string.IsNullOrEmpty(strScript)) {
			strScript = item.GetString("onaquire", null, false);
			if (string.IsNullOrEmpty(strScript)) {
				strScript = item.GetString("onacquiwe", null, false);
			}
		}
		if (!string.IsNullOrEmpty(strScript)) {
			ScriptContext ctx = new ScriptContext(strScript, this, Waa.instance == null ? null : Waa.instance.waa, null, false);
			ctx.evalContext.AddNamespace("item", item);
			ctx.Run();
		}
	}

	public int AddItem(MItem item, int cItem, TFN tfnEquip) {
		if (cItem < 1) {
			return 0;
		}
		// A stackable item already held only gains quantity; it returns early and does not set
		// hasNewItems, run onacquire or equip.
		if (item.isStackable) {
			string idId = item.id;
			foreach (MItem itemExist in items.Values) {
				if (itemExist.id == idId) {
					itemExist.quantity += cItem;
					itemExist.timestamp = MItem.timestampNew;
					return itemExist.invid;
				}
			}
		}
		// The field is set directly rather than through the setter, which only matters when
		// turning it off.
		m_fHasNewItems = true;
		int lastInvid = 0;
		while (cItem > 0) {
			bool fStackable = item.isStackable;
			int invid = item.invid;
			// A stackable item takes the whole count in one pass; a non-stackable one loops once
			// per unit, each copy getting its own invid.
			int quantity = fStackable ? cItem : 1;
			cItem -= quantity;
			MItem itemNew = item.Clone();
			itemNew.timestamp = MItem.timestampNew;
			// Stackable items keep a nonzero invid they already carry; anything else draws a fresh
			// one, so items is keyed by unique invids.
			if (!fStackable || invid == 0) {
				invid = MItem.invidNew;
				itemNew.invid = invid;
			}
			// For non-stackable multiples only the last copy's invid is returned.
			lastInvid = invid;
			itemNew.quantity = quantity;
			itemNew.isNew = true;
			items[invid] = itemNew;

			OnAcquire(itemNew); 
			HandleEquipPreference(itemNew, invid, tfnEquip);
		}
		return lastInvid;
	}

	public int AddItem(string strId, int cItem, TFN tfnEquip) {
		MItem itemNew = ModelManager.GetItem(strId);
		if (itemNew == null) {
			return 0;
		}
		return AddItem(itemNew, cItem, tfnEquip);
	}

	/// <summary>
	/// Removes cItem of the item with this inventory id, emptying any gear slot that held it once none are left.
	/// </summary>
	/// <param name="invid">Inventory id.</param>
	/// <param name="cItem">C item.</param>
	public void RemoveItem(int invid, int cItem = 1) {
		MItem itm;
		if (!items.TryGetValue(invid, out itm)) {
			return;
		}
		// A negative quantity is never removed.
		if (itm.quantity < 0) {
			return;
		}
		// Removing at least the held quantity deletes the entry and clears the first gear slot
		// holding it, so no slot points at a missing invid.
		if (itm.quantity <= cItem) {
			items.Remove(invid);

			// Find any slot used by this item and vacuum it out.
			string strSlot = null;
			foreach (KeyValuePair<string, int> ev in gear) {
				if (ev.Value == invid) {
					strSlot = ev.Key;
					break;
				}
			}
			if (strSlot != null) {
				gear[strSlot] = 0;
			}
		} else {
			itm.quantity -= cItem;
		}
	}

	/// <summary>
	/// This will remove items by value, rather than invid. It's used for script-driven item removal.
	/// It will remove items regardless of stackability or uniqueness.
	/// </summary>
	/// <param name="strId">Identifier.</param>
	/// <param name="cItem">C item.</param>
	public void RemoveItem(string strId, int cItem = 1) {
		if (cItem < 1) {
			return;
		}
		// Let's not waste time figuring out how many of a unique we have to remove
		// since there should only ever be one of a unique or *All*.
		int invidToQuicklyRemove = 0;
		List<int> listInvidBigRemove = null;
		foreach (MItem itm in items.Values) {
			if (itm.id == strId) {
				// Stackable items, or a request for one, go to a single entry; otherwise up to
				// cItem separate entries are each removed once.
				if (itm.isStackable || cItem == 1) {
					invidToQuicklyRemove = itm.invid;
					break;
				}
				if (listInvidBigRemove == null) {
					listInvidBigRemove = new List<int>();
				}
				listInvidBigRemove.Add(itm.invid);
				if (listInvidBigRemove.Count >= cItem) {
					break;
				}
			}
		}
		if (invidToQuicklyRemove != 0) {
			RemoveItem(invidToQuicklyRemove, cItem);
		}
		if (listInvidBigRemove != null) {
			for (int iInvid = 0; iInvid < listInvidBigRemove.Count; iInvid++) {
				RemoveItem(listInvidBigRemove[iInvid], 1);
			}
		}
	}

	public int CItem(string strId) {
		int cItem = 0;
		// Counts by the "qty" flag rather than the quantity property.
		foreach (MData data in items.Values) {
			if (data.id == strId) {
				int qty = data.GetInt("qty", 0, false);
				cItem += qty;
			}
		}
		return cItem;
	}

	public void AddXP(int dXp) {
		SetInt(KEY_XP, xp + dXp);
	}

	/// <summary>
	/// Fails without change when the cost exceeds the XP held; XP never goes negative here.
	/// </summary>
	public bool FTryRemoveXP(int dXp) {
		int cXpAvailable = xp;
		if (cXpAvailable < dXp) {
			return false;
		}
		SetInt(KEY_XP, cXpAvailable - dXp);
		return true;
	}

	public void AddMeat(int meat) {
		int nMeatCur = GetInt("meat", 0, false);
		int nMeatNew = nMeatCur + meat;
		// Negative amounts are clamped so meat never drops below zero.
		if (nMeatNew < 0) {
			nMeatNew = 0;
		}
		SetInt("meat", nMeatNew);
	}

	public bool FTrySubtractMeat(int meatSubtract) {
		int wGuysMeatCache = meat;
		if (wGuysMeatCache < meatSubtract) {
			return false;
		}
		SetInt("meat", wGuysMeatCache - meatSubtract);
		return true;
	}

	public void MarkUsed(string id) {
		string strKey = KEY_MARKUSED_PREFIX + id;
		SetInt(strKey, 1);
	}

	public bool IsUsed(string id) {
		string strKey = KEY_MARKUSED_PREFIX + id;
		return GetInt(strKey, 0, false) > 0;
	}

	public void MarkAllUnused(string strWaaid) {
		// Used to mark all of the dialog within a waa as unused. You know, all. Like undone. Undo'd.
        //
		List<string> aToBeDeleted = new List<string>();
        string strPrefix = KEY_MARKUSED_PREFIX + strWaaid;
        foreach (string key in data.Keys) {
			// Removes both flags that begin with the waa id and used markers for that waa.
			if ((key.StartsWith(strWaaid) || key.StartsWith(strPrefix))) {
				aToBeDeleted.Add(key);
			}
		}
		foreach (string key in aToBeDeleted) {
			data.Remove(key);
		}
	}

	public void AddProperty(string strKey, string strValue) {
		SetString(strKey, strValue);
		// Dotted keys are sub-data paths and are not recorded as properties.
		if (strKey.IndexOf('.') < 0) {
			propertyNames.Add(strKey);
		}
	}

	public void AddProperty(string strKey, int nValue) {
		SetInt(strKey, nValue);
		if (strKey.IndexOf('.') < 0) {
			propertyNames.Add(strKey);
		}
	}

	public override void SetString(string strKey, string strValue) {
		string[] arr = strKey.Split(new char[1] { '.' });
		// A key such as "gear.head" writes the slot table instead of data; the value must parse as
		// an int or int.Parse throws.
		if (arr.Length > 1 && arr[0] == "gear") {
			gear[MData.TrimMore(arr[1])] = int.Parse(strValue);
			return;
		}
		base.SetString(strKey, strValue);
	}

	/// <summary>
	/// Sums skill, effect and equipped-gear bonuses for one key. The return value says whether any
	/// source contributed, so a net total of zero from opposing bonuses still counts as adjusted.
	/// </summary>
	private bool FTryGetFlagAdjustments(string strKey, out int dNOut) {
		dNOut = 0;
		int dNActual = 0;
		bool fDidAdjust = false;
		foreach (KeyValuePair<string, int> ev in skills) {
			MSkill skill = ModelManager.GetSkill(ev.Key);
			if (skill == null) {
				continue;
			}
			int dNSkill = skill.GetDelta(strKey, ev.Value);
			if (dNSkill != 0) {
				fDidAdjust = true;
				dNActual += dNSkill;
			}
		}
		foreach (KeyValuePair<string, int> ev in effects) {
			MEffect mEffect = ModelManager.GetEffect(ev.Key);
			if (mEffect == null) {
				continue;
			}
			// Effects stack: the per-copy delta is multiplied by the count kept by AddEffect; e.g.
			// delta 3 with 2 copies adds 6.
			int dNEffect = mEffect.GetDelta(strKey) * ev.Value;	// This is the # of copies of the effect that we have.
			if (dNEffect != 0) {
				fDidAdjust = true;
				dNActual += dNEffect;
			}
		}
		foreach (KeyValuePair<string, int> ev in gear) {
			// Empty slots hold 0, and slots pointing at invids no longer in inventory are skipped.
			if (ev.Value < 1) {
				continue;
			}
			MItem item;
			if (!items.TryGetValue(ev.Value, out item)) {
				continue;
			}
			if (item == null || item.enchantments == null) {
				continue;
			}
			int dNGear = item.enchantments.GetInt(strKey, 0, false);
			if (dNGear != 0) {
				fDidAdjust = true;
				dNActual += dNGear;
			}
		}
		dNOut = dNActual;
		return fDidAdjust;
	}

	public override MData ResolveSubData(string strKey, out string strKeyOut) {
		// Someone asked for a flag like gear.head.strength. See if we can fulfill it with a child data,
		// for gear rather than the player.
		if (strKey.StartsWith("gear.")) {
			// The slot name runs from index 5 to the next dot; "gear.head.strength" yields slot
			// "head" and child key "strength". A key with no second dot resolves on the player.
			int ich = strKey.IndexOf('.', 5);
			if (ich >= 5) {
				string strSlot = strKey.Substring(5, ich - 5);
				int invid = 0;
				if (gear.TryGetValue(strSlot, out invid) && invid != 0) {
					MItem itm;
					if (items.TryGetValue(invid, out itm) && itm != null) {
						strKeyOut = strKey.Substring(ich + 1);
						return itm;
					}
				}
			}
		}
		strKeyOut = strKey;
		return this;
	}

	// We merge flags from property data into player flags through gameplay, and so we need to intercept
	// the get as a backup for that. Full flags are specified in all cases, rather than accessing child data.
	//
	public override string GetString(string strKey, string strDef = null, bool fWarnIfMissing = true) {
		// We never fall back to anything via user-used. It's either used or it's not.
		if (strKey.StartsWith(KEY_MARKUSED_PREFIX)) {
			return base.GetString(strKey, strDef, fWarnIfMissing);
		}
		// First use the player's current flags.
		string val = base.GetString(strKey, null, warnIfNotFound: false);
		// Property names that are absent from data resolve to "0" or the caller's default and
		// never reach the daily or permanent flags.
		if (val == null && propertyNames.Contains(strKey)) {
			// One of the flags we initialized with the properties and reset to game defaults. Handle this here
			// before the fall back to property flags, later.
			if (strDef == null) {
				val = "0";
			} else {
				val = strDef;
			}
		}
		// Else look up the fallbacks I have to bring in property flags for backup from when the game started.
		if (val == null) {
			val = dailyflags.GetString(strKey, null, warnIfNotFound: false);
		}
		if (val == null) {
			val = permaflags.GetString(strKey, null, warnIfNotFound: false);
		}
		// fDidAdjust starts true only when no stored value exists, so bonuses still apply to a
		// missing flag; e.g. no stored "strength" with default "3" and +2 gear returns "5".
		bool fDidAdjust = (val == null);
		if (val == null) {
			val = strDef;
		}
		int n = 0;
		// Non-numeric stored values are returned unchanged, since TryParse fails and no stored
		// value forces the adjustment path.
		if (int.TryParse(val, out n) || fDidAdjust) {
			int dNGear;
			if (FTryGetFlagAdjustments(strKey, out dNGear)) {
				fDidAdjust = false;
				n += dNGear;
				val = n.ToString();
			}
		}
		return val;
	}

	public void RemoveDailyFlags() {
		dailyflags.Clear();
	}

	// Add an acquired skill.
	//
	public void AddSkill(string strSkill, int nLevel = 1) {
		skills[strSkill] = nLevel;
	}

	public int NSkillLevel(string strSkill) {
		int nLevel;
		if (!skills.TryGetValue(strSkill, out nLevel)) {
			return 0;
		}
		return nLevel;
	}

	public void RemoveSkill(string strSkill) {
		skills.Remove(strSkill);
	}

	public MItem ItemGetGear(string strSlot) {
		int invid;
		if (!gear.TryGetValue(strSlot, out invid)) {
			return null;
		}
		if (invid == 0) {
			return null;
		}
		MItem itm;
		if (!items.TryGetValue(invid, out itm)) {
			return null;
		}
		return itm;
	}

	public bool FHasGear(string strSlot) {
		int invid;
		if (!gear.TryGetValue(strSlot, out invid)) {
			return false;
		}
		if (invid == 0) {
			return false;
		}
		return true;
	}


	// General purpose paragraph snippit generator. Still used for some decidedly cute stuff, like the character
	// sheet.
	public static string StrParagraph(
		string strScript,
		MData dataContext,
		string strExtraContext = null,
		MData dataExtraContext = null) {
		// The builder is static and shared, so nested or concurrent calls would share one output
		// buffer.
		m_strbOut = new StringBuilder();
		using (ScriptContext ctx = new ScriptContext(strScript, dataContext, null, null, false)) {
			if (strExtraContext != null && dataExtraContext != null) {
				ctx.evalContext.AddNamespace(strExtraContext, dataExtraContext);
			}
			ctx.handleCommand = cn ?? (cn = new MEvalContext.HandleCommand(HandleCommandPlayerStats));
			ctx.Run();
		}
		string str = m_strbOut.ToString();
		m_strbOut = null;

		return str;
	}

	public string StrCharSheetStats() {
		return MPlayer.StrParagraph(CHARSHEET_STATS_SCRIPT, this);
	}

	public string StrInventoryStats() {
		return MPlayer.StrParagraph(INVENTORY_STATS_SCRIPT, this);
	}

	private static StringBuilder m_strbOut;

	static MEvalContext.HandleCommand cn;

	private static bool HandleCommandPlayerStats(MEvalContext ectx, MCommand cmd) {
		switch (cmd.op) {
		case MCommand.Op.SAY:
			{
			    string strOut = cmd.StrArgSay(" ");
				// Each say command becomes one line, joined by newlines.
				if (m_strbOut.Length > 0) {
					m_strbOut.Append('\n');
				}
				m_strbOut.Append(strOut);
			}
			break;
		default:
			ectx.LogError("Unhandled script command [" + cmd + "]!");
			break;
		}
		// Returns true for every command, including unhandled ones, after logging them.
		return true;
	}

	/// <summary>
	/// Permanent flags are not included here; they are written separately by SerializePermaflags.
	/// </summary>
	public JSONObject Serialize() {
		JSONObject jsFlags = new JSONObject(JSONObject.Type.OBJECT);
		foreach (string key in this.flags) {
			jsFlags.AddField(key, base.GetString(key, string.Empty, true));
		}
		JSONObject jsDailyflags = new JSONObject(JSONObject.Type.OBJECT);
		foreach (string key in dailyflags.GetDataKeys()) {
			jsDailyflags.AddField(key, dailyflags.GetString(key, string.Empty, true));
		}
		JSONObject jsItems = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<int,MItem> ev in items) {
			JSONObject jsItem = ev.Value.Serialize();
			jsItems.AddField(ev.Key.ToString(), jsItem);
		}
		JSONObject jsGear = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string,int> ev in gear) {
			jsGear.AddField(ev.Key, ev.Value);
		}
		JSONObject jsEffects = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string,int> ev in effects) {
			jsEffects.AddField(ev.Key, ev.Value);
		}
		JSONObject jsSkills = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string,int> ev in skills) {
			jsSkills.AddField(ev.Key, ev.Value);
		}
		JSONObject jsStores = new JSONObject(JSONObject.Type.OBJECT);
		foreach (Store store in stores.Values) {
			JSONObject js2 = new JSONObject(JSONObject.Type.OBJECT);
			foreach (KeyValuePair<int,MItem> ev in store.items) {
				JSONObject jsItem = ev.Value.Serialize();
				js2.AddField(ev.Key.ToString(), jsItem);
			}
			JSONObject js3 = new JSONObject(JSONObject.Type.OBJECT);
			js3.AddField("id", store.id);
			js3.AddField("items", js2);
			jsStores.AddField(store.id, js3);
		}
		JSONObject jsProperties = new JSONObject(JSONObject.Type.ARRAY);
		foreach (string strKey in propertyNames) {
			jsProperties.Add(strKey);
		}
		JSONObject js = new JSONObject(JSONObject.Type.OBJECT);
		js.AddField("flags", jsFlags);
		js.AddField(KEY_DAILYFLAGS, jsDailyflags);
		js.AddField("items", jsItems);
		js.AddField("gear", jsGear);
		js.AddField("effects", jsEffects);
		js.AddField("skills", jsSkills);
		js.AddField("stores", jsStores);
		js.AddField("properties", jsProperties);
		return js;
	}

	public void Deserialize(JSONObject js) {
		foreach (string key in js.keys) {
			JSONObject jsvalue = js.GetField(key);
			if (jsvalue != null) {
				string value;
				value = jsvalue.str;
				if (value != null) {
					SetString(key, UnescapeQuote(value));
				}
			}
		}

		// Every top-level string field is applied through SetString first so gear.* keys reach the
		// gear table; the flag dictionary then replaces data wholesale, which is why string fields
		// are applied a second time below.
		JSONObject jsFlags = js.GetField("flags");
		// flags to core mechanics.
		data = jsFlags.ToDictionary();
		// Top-level string fields are recorded as property names so GetString can fall back to "0"
		// or the caller's default for them once they are removed from data.
		foreach (string strKey in js.keys) {
			JSONObject jsValue = js.GetField(strKey);
			if (jsValue.type == JSONObject.Type.STRING) {
				propertyNames.Add(strKey);
				SetString(strKey, UnescapeQuote(jsValue.str));
			}
		}
		JSONObject jsProps = js.GetField("properties");
		if (jsProps != null && jsProps.IsArray) {
			foreach (JSONObject jsPropName in jsProps.list) {
				if (jsPropName.IsString) {
					propertyNames.Add(jsPropName.str);
				}
			}
		}

		JSONObject jsDailyflags = js.GetField(KEY_DAILYFLAGS);
		dailyflags = new MData(MData.Category.FLAGS, KEY_DAILYFLAGS, jsDailyflags.ToDictionary());
		if (js.HasField(KEY_PERMAFLAGS)) {
			permaflags = new MData(MData.Category.FLAGS, KEY_PERMAFLAGS, js.GetField(KEY_PERMAFLAGS).ToDictionary());
			permaflags.removeZeroes = false;
		}
		JSONObject jsItems = js.GetField("items");
		items = new Dictionary<int, MItem>();
		int invidNext = 1;
		int timestampNext = 1; // all zeroes is lame.
		m_fHasNewItems = false;
		foreach (string key in jsItems.keys) {
			JSONObject js2 = jsItems.GetField(key);
			MItem item = MItem.Deserialize(js2);
			if (item == null) {
				continue;
			}
			int invid = int.Parse(key);
			item.invid = invid;
			items.Add(invid, item);
			// hasNewItems is set if any loaded item is still new; once one is found later items
			// are not checked.
			if (!m_fHasNewItems) {
				m_fHasNewItems = item.isNew;
			}
			if (invid >= invidNext) {
				invidNext = invid + 1;
			}
			int timestamp = item.timestamp;
			// A timestamp of -1 is replaced by the invid, so older entries sort in acquisition
			// order; e.g. invid 7 gets timestamp 7 and timestampNext becomes at least 8.
			if (timestamp == -1) {
				// Back it up because we didn't have this field for a while.
				timestamp = invid;
				item.timestamp = timestamp;
			}
			if (timestamp >= timestampNext) {
				timestampNext = timestamp + 1;
			}
		}
		JSONObject jsGear = js.GetField("gear");
		gear = new Dictionary<string, int>();
		foreach (string key in jsGear.keys) {
			int invid = (int)jsGear.GetField(key).n;
			gear.Add(key, invid);
		}
		JSONObject jsEffects = js.GetField("effects");
		effects = new Dictionary<string, int>();
		foreach (string key in jsEffects.keys) {
			int n = (int)jsEffects.GetField(key).n;
			effects.Add(key, n);
		}
		JSONObject jsSkills = js.GetField("skills");
		skills = new Dictionary<string, int>();
		foreach (string key in jsSkills.keys) {
			int n = (int)jsSkills.GetField(key).n;
			skills.Add(key, n);
		}
		JSONObject jsStores = js.GetField("stores");
		stores = new Dictionary<string, Store>();
		if (jsStores != null) {
			foreach (string id in jsStores.keys) {
				JSONObject jsStore = jsStores[id];
				Store store = new Store(id);
				JSONObject jsItems2 = jsStore.GetField("items");
				if (jsItems2 != null) {
					foreach (string key in jsItems2.keys) {
						JSONObject js2 = jsItems2[key];
						MItem item = MItem.Deserialize(js2);
						store.AddItemLoading(item);

						int invid = int.Parse(key);
						if (invid >= invidNext) {
							invidNext = invid + 1;
						}
					}
				}
				stores[id] = store;
			} // for each state store
		}

		UpdateTimePlayed(secondsPlayed);
		
		// The next invid and timestamp must end up past every loaded value, or new items would
		// overwrite existing inventory entries with the same key.
		MItem.SetNextInvid(invidNext);
		MItem.SetNextTimestamp(timestampNext);
	}

	private void PortFlagFromPermaflags(string strKey) {
		// Did we use to save this in permaflags, but no longer do, or are there values to correct?
		if (permaflags.HasKey(strKey)) {
			// A value already in the player's own flags wins over the permanent copy; the
			// permanent copy is always removed.
			if (!HasKey(strKey)) {
				SetString(strKey, permaflags.GetString(strKey, string.Empty, true));
			}
			permaflags.RemoveKey(strKey);
		}
	}

	public JSONObject SerializePermaflags() {
		JSONObject jsPermaFlags = new JSONObject(JSONObject.Type.OBJECT);
		foreach (string key in permaflags.GetDataKeys()) {
			jsPermaFlags.AddField(key, permaflags.GetString(key, string.Empty, true));
		}
		return jsPermaFlags;
	}

	public void DeserializePermaflags(JSONObject jsPermaFlags) {
		permaflags = new MData(MData.Category.FLAGS, KEY_PERMAFLAGS, jsPermaFlags.ToDictionary());
		permaflags.removeZeroes = false;
	}
}
