/*
 * Describes a skill and its per-level data loaded from JSON, and answers level-aware queries and
 * builds tooltip text. Each MLevel may carry an enchantments set of stat adjustments. The AtLevel
 * getters consult that set first and fall back to the skill-wide data. Level numbers are 1-based
 * positions in the levels list. Out-of-range numbers give 0, null or a marker string depending on
 * the accessor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class MSkill : MData {
	public class MLevel : MData {
		public MStatAdjustments enchantments;

		public MLevel(string id, JSONObject js) : base(Category.SKILL_LEVEL, id, js.ToDictionary()) {
			// enchantments stays null unless this field is a non-empty object, and the getters
			// below check for that.
			if (js.HasField("enchantments")) {
				JSONObject jsEnchant = js.GetField("enchantments");
				if (jsEnchant.IsObject && jsEnchant.keys.Count > 0) {
					Dictionary<string, string> dEnch = jsEnchant.ToDictionary();
					enchantments = new MStatAdjustments("enchantments", dEnch);
				}
			}
		}

		public int GetDelta(string strKey) {
			if (ReferenceEquals(enchantments, null)) {
				return 0;
			} else {
				// A missing key counts as a change of 0.
				return enchantments.GetInt(strKey, 0, false);
			}
		}

		public string StrEnchantments() {
			if (ReferenceEquals(enchantments, null)) {
				return null;
			} else {
				StringBuilder sb = new StringBuilder();
				enchantments.Format(sb, 1);
				// Empty formatted text is reported as null so callers can leave out the section.
				if (sb.Length == 0) {
					return null;
				} else {
					return sb.ToString();
				}
			}
		}

		public string StrBlueText() {
			if (ReferenceEquals(enchantments, null)) {
				return null;
			} else {
				return enchantments.StrBlueText();
			}
		}
	}

	public List<MLevel> levels {
		get;
		private set;
	}

	public MSkill(string id, JSONObject js) : base(Category.SKILL, id, js.ToDictionary()) {
		levels = new List<MLevel>();
		if (js.HasField("levels")) {
			JSONObject jsLevels = js["levels"];
			foreach (JSONObject jsLevel in jsLevels.list) {
				// Entries without a "level" field are skipped, so list positions, not the level
				// values, decide which entry Level(n) returns.
				if (jsLevel.HasField("level")) {
					MLevel l = new MLevel(jsLevel["level"].str, jsLevel);
					levels.Add(l);
				}
			}
		}
		// A nopreview flag on the first level's enchantments is copied onto the skill itself,
		// which StrTooltipAtLevel checks.
		if (levels.Count > 0) {
			MLevel l = levels[0];
			if (!ReferenceEquals(l, null) && !ReferenceEquals(l.enchantments, null) && l.enchantments.GetBool("nopreview", false, false)) {
				SetBool("nopreview", true);
			}
		}
	}

	/// <summary>
	/// Ids that isStat compares against, ignoring case.
	/// </summary>
	static private string[] s_aStrStatIds = { "muscle", "mysticality", "moxie", "glamour", "grit", "gumption" };
	public string classStat {
		get {
			return GetString("xptype", String.Empty, false);
		}
	}

	public int XpToUpgrade(int nLevel) {
		if (nLevel <= 0 || nLevel > levels.Count) {
			return 0;
		}

		// The cost for level n sits in entry n-1. For example, a cost of 50 on a skill whose
		// xptype differs from the player's class stat gives 100.
		int val = levels[nLevel - 1].GetInt("cost", Int32.MinValue, true);
		if (classStat != MPlayer.instance.classStat) {
			// doubled cost if this isn't my class stat
			val *= 2;
		}

		return val;
	}

	public MLevel Level(int nLevel) {
		if (nLevel <= 0 || nLevel > levels.Count) {
			return null;
		}

		return levels[nLevel - 1];
	}

	public bool GetBoolAtLevel(int nLevel, string strKey, bool fDefault, bool fWarnIfMissing) {
		MLevel l = Level(nLevel);
		// The level override applies only when that level's enchantments define the key.
		if (!ReferenceEquals(l, null) && !ReferenceEquals(l.enchantments, null) && l.enchantments.HasKey(strKey)) {
			return l.enchantments.GetBool(strKey, fDefault, true);
		} else {
			return GetBool(strKey, fDefault, fWarnIfMissing);
		}
	}

	public int GetIntAtLevel(int nLevel, string strKey, int nDefault, bool fWarnIfMissing) {
		MLevel l = Level(nLevel);
		if (!ReferenceEquals(l, null) && !ReferenceEquals(l.enchantments, null) && l.enchantments.HasKey(strKey)) {
			return l.enchantments.GetInt(strKey, nDefault, true);
		} else {
			return GetInt(strKey, nDefault, fWarnIfMissing);
		}
	}

	public string GetStringAtLevel(int nLevel, string strKey, string strDefault, bool fWarnIfMissing) {
		MLevel l = Level(nLevel);
		// Unlike the int and bool getters, any non-null result from the enchantments lookup is
		// returned. The skill-wide value is read only when that lookup yields null or the level
		// has no enchantments.
		if (!ReferenceEquals( l, null ) && !ReferenceEquals( l.enchantments, null) ) {
			string v = l.enchantments.GetString(strKey, strDefault, false);
			if (!ReferenceEquals(v, null)) {
				return v;
			}
		}

		return GetString(strKey, strDefault, fWarnIfMissing);
	}

	public int GetDelta(string strKey, int nLevel) {
		if (nLevel <= 0 || nLevel > levels.Count) {
			return 0;
		}

		return levels[nLevel - 1].GetDelta(strKey);
	}

	public string StrIcon(int nLevel = 1) {
		return GetStringAtLevel(nLevel, "icon", null, false);
	}

	public string StrEnchantments(int nLevel) {
		if (nLevel <= 0 || nLevel > levels.Count) {
			// An out-of-range level gives a visible marker instead of null, so StrTooltipAtLevel
			// prints that marker.
			return "<invalid level: " + nLevel + ">";
		}
		return levels[nLevel - 1].StrEnchantments();
	}

	public string StrBlueText(int nLevel) {
		if (nLevel <= 0 || nLevel > levels.Count) {
			return "<invalid level: " + nLevel + ">";
		}
		return levels[nLevel - 1].StrBlueText();
	}

	// stat categorization
	public bool isStat {
		get {
			for (int i = 0; i < s_aStrStatIds.Length; ++i) {
				if (String.Equals(s_aStrStatIds[i], id, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}
	}

	public bool isCombat {
		get {
			return GetBool("combat", false, false);
		}
	}

	public bool isPerk {
		get {
			return GetBool("perk", false, false);
		}
	}

	public bool FIsNotOnCharacterSheet(int nLevel) {
		return GetBoolAtLevel(nLevel, "notoncharsheet", false, false);
	}

	/// <summary>
	/// Builds these sections in order: the bold name (which a level can override), "Level N", the
	/// skill-wide description, the enchantment list unless nopreview is set, then the blue text. A
	/// single newline follows the name, and blank lines separate later sections only when something
	/// precedes them.
	/// </summary>
	public string StrTooltipAtLevel(int nLevel, bool fShowLevel) {
		StringBuilder sbRet = new StringBuilder();

		// base name
		string strName = GetStringAtLevel(nLevel, "name", null, false);
		if (!String.IsNullOrEmpty(strName)) {
			sbRet.Append("<b>");
			sbRet.Append(strName);
			sbRet.Append("</b>");
		}

		// level
		if (fShowLevel) {
			if (sbRet.Length > 0) sbRet.Append('\n');
			sbRet.Append("Level ");
			sbRet.Append(nLevel);
		}

		// flavor description
		string strFlavor = GetString("description", null, false);
		if (!String.IsNullOrEmpty(strFlavor)) {
			if (sbRet.Length > 0) sbRet.Append("\n\n");
			sbRet.Append(strFlavor);
		}

		// enchantment details
		if (!GetBool("nopreview", false, false)) {
			string strEnchantments = StrEnchantments(nLevel);
			if (!String.IsNullOrEmpty(strEnchantments)) {
				if (sbRet.Length > 0) sbRet.Append("\n\n");
				sbRet.Append("<b><color=blue>");
				sbRet.Append(strEnchantments);
				sbRet.Append("</color></b>");
			}
		}

		// blue text
		string strBlueText = StrBlueText(nLevel);
		if (!ReferenceEquals(strBlueText, null)) {
			if (sbRet.Length > 0) sbRet.Append("\n\n");
			sbRet.Append("<b><color=blue>");
			sbRet.Append(strBlueText);
			sbRet.Append("</color></b>");
		}

		// The joined text goes through MCommand.MadlibString before it is returned.
		return MCommand.MadlibString(sbRet.ToString());
	}
}
