/*
 * Wraps a keyed data record for an actor, with typed properties that read and write named keys and
 * fall back to fixed defaults. CreateInstance clones a template found by name and gives each clone
 * its own actorid. When isPlayer is set, key lookups that miss on the actor fall through to
 * MPlayer.instance, so player-wide values read as actor values. The last target of each action is
 * kept under a key built from a prefix and the action id.
 */
using System;
using System.Collections.Generic;
using static ExtensionMethods;

public class MActor : MData {
	public const string ACTORID_KEY = "actorid";
	public MActor(string id, Dictionary<string, string> data) : base(MData.Category.ACTOR, id, data) {}

	/// <summary>
	/// Returns null when no template exists for strName; otherwise a clone whose actorid is name
	/// and hash code joined by an underscore, such as "goblin_12345", so instances of one template
	/// get distinct ids.
	/// </summary>
	public static MActor CreateInstance(string strName) {
		MActor act = ModelManager.GetActor(strName);
		if (act == null) {
			return null;
		}

		MActor instanced = act.Clone();

		instanced.SetString(ACTORID_KEY, String.Format("{0}_{1}", 
					instanced.name, instanced.GetHashCode())
				);

		return instanced;
	}

	#region fields

	public string actorid {
		get {
			// Unlike the other getters, this one warns when the key is missing, since each
			// instance is expected to carry an id.
			return GetString(ACTORID_KEY, null, fWarnIfMissing:true);
		}
	}
	
	public MActor Clone() {
		return new MActor(id, data.Clone());
	}

	public bool isPlayer { get; set; }
	public bool isPlayerControlled { get { return GetBool("playercontrolled", false, false); } }
	public bool isAnimate { get { return GetBool ("animate", false, false); } }
	public bool isCover { get { return GetBool("cover", false, false); } }
	public bool isCorpse { 
		get { 
			return GetBool("corpse", false, false); 
		} 
		set { 
			SetBool("corpse", value); 
		} 
	}
	public int hp { 
		get { 
			return GetInt("hp", 0, false); 
		} 
		set { 
			SetInt("hp", value); 
		} 
	}
	public int maxhp { 
		get { 
			return GetInt("maxhp", 0, false); 
		} 
		set { 
			SetInt("maxhp", value); 
		} 
	}
	public int ap {
		get {
			return GetInt("ap", 0, false);
		}
		set {
			SetInt("ap", value);
		}
	}
	/// <summary>
	/// maxap, muscle, mysticality and moxie default to 1 when absent, while hp, maxhp, ap and speed
	/// default to 0.
	/// </summary>
	public int maxap {
		get { 
			return GetInt ("maxap", 1, false); 
		}
		set { 
			SetInt ("maxap", value); 
		}
	}
	public int muscle {
		get {
			return GetInt("muscle", 1, false);
		} set {
			SetInt("muscle", value);
		}
	}
	public int mysticality {
		get {
			return GetInt("mysticality", 1, false);
		} set {
			SetInt("mysticality", value);
		}
	}
	public int moxie {
		get {
			return GetInt("moxie", 1, false);
		} set {
			SetInt("moxie", value);
		}
	}
	public int speed { get { return GetInt("speed", 0, false); } }
	public string initscript { get { return GetString("initscript", null, false);} }

	#endregion

	#region previous action

	public const string PREFIX_PREVIOUS_ACTION_TARGET_KEY = "lasttarget_";
	
	/// <summary>
	/// Returns -1 when no target was recorded for actionid; the key is the prefix plus actionid,
	/// e.g. "lasttarget_punch".
	/// </summary>
	public int GetPreviousTarget(string actionid) {
		return GetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY + actionid, -1, false);
	}
	
	public void SetPreviousTarget(string actionid, int gridpos) {
		SetInt(PREFIX_PREVIOUS_ACTION_TARGET_KEY + actionid, gridpos);
	}

	#endregion

	#region data

	public override MData ResolveSubData(string strKey, out string strKeyOut) {
		if (!isPlayer) {
			return base.ResolveSubData(strKey, out strKeyOut);
		}

		// For players, resolution goes through MPlayer; if MPlayer resolves the key to itself,
		// this actor is returned instead, so callers keep working on the actor.
		MData mrd = MPlayer.instance.ResolveSubData(strKey, out strKeyOut);
		if (mrd == MPlayer.instance) {
			return this;
		}
		return mrd;
	}

	public override bool HasKey(string strKey) {
		if (base.HasKey(strKey)) {
			return true;
		}
		// otherwise maybe it's a player thing.
		if (!isPlayer) {
			return false;
		}

		// Any key MPlayer holds counts as present on a player actor.
		return MPlayer.instance.HasKey(strKey);
	}
	
	public override string GetString(string strKey, string strDef = null, bool fWarnIfMissing = true) {
		if (!isPlayer) {
			return base.GetString (strKey, strDef, fWarnIfMissing);
		}

		// The actor's own value is read with a null default and no warning, so a missing key falls
		// through to MPlayer, which applies the caller's default and warning setting.
		string str = base.GetString(strKey, null, false);
		if (str != null) {
			return str;
		}

		return MPlayer.instance.GetString(strKey, strDef, fWarnIfMissing);
	}
	
	public override int GetInt(string strKey, int nDef = 0, bool fWarnIfMissing = true) {
		if (!isPlayer) {
			return base.GetInt(strKey, nDef, fWarnIfMissing);
		}

		// int.MinValue marks a missing key; a stored value equal to int.MinValue therefore also
		// falls through to MPlayer.
		int n = base.GetInt(strKey, int.MinValue, false);
		if (n != int.MinValue) {
			return n;
		}

		return MPlayer.instance.GetInt(strKey, nDef, fWarnIfMissing);
	}

	#endregion
}
