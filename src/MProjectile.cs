/*
 * Exposes a projectile's stored data as typed read-only properties, each read with a fallback
 * value such as 400 for speed or null for the sprite and prefab names.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MProjectile : MData {

	public MProjectile(string id, Dictionary<string, string> dict) : base(MData.Category.PROJECTILE, id, dict) {
	}

	public int speed {
		get { return GetInt("speed", 400, false); }
	}

	public int arcHeight {
		get { return GetInt("archeight", 0, false); }
	}

	public int tumbleRate {
		get { return GetInt("tumble", 0, false); }
	}

	public string sprite {
		get { return GetString("sprite", null, false); }
	}

	public string flyPrefab {
		get { return GetString("flyprefab", null, false); }
	}

	public string hitPrefab {
		get { return GetString("hitprefab", null, false); }
	}

	/// <summary>
	/// A missing, empty or unparsable value gives 1, so "0.5" returns 0.5 but "abc" returns 1.
	/// </summary>
	public float alpha {
		get {
			string str = GetString("alpha", null, false);
			if (string.IsNullOrEmpty(str)) {
				return 1;
			}
			float f;
			if (float.TryParse(str, out f)) {
				return f;
			}
			return 1;
		}
	}
}
