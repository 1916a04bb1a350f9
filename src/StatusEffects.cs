/*
 * Lazily parses status effect definitions from the "statuseffects" bucket into a static map keyed
 * by id, rebuilding it whenever ModelManager's load count changes. Each bucket line must split
 * into exactly four fields: id, script name, sprite name and grey level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffectInfo {
	public string id;
	public string scriptName;
	public string spriteName;
	public float greylevel;
}

/// <summary>
/// Status effects loaded from a data bucket
/// </summary>
public class StatusEffects {
	const string KEY_BUCKET_NAME = "statuseffects";

	static int s_nLoadCount = -1;

	/// <summary>
	/// Null until the first load, so the first call always builds the map.
	/// </summary>
	static Dictionary<string,StatusEffectInfo> s_mpStrSei;

	public static StatusEffectInfo GetInfo(string strEffect) {
		EnsureLoaded();

		StatusEffectInfo sei;
		if (s_mpStrSei.TryGetValue(strEffect, out sei)) {
			return sei;
		}

		return null;
	}

	public static Dictionary<string,StatusEffectInfo>.ValueCollection effects {
		get {
			EnsureLoaded();
			return s_mpStrSei.Values;
		}
	}

	static void EnsureLoaded() {
		if ( s_nLoadCount == ModelManager.Instance.loadCount && s_mpStrSei != null ) {
			// already loaded
			return;
		}

		s_nLoadCount = ModelManager.Instance.loadCount;

		s_mpStrSei = new Dictionary<string,StatusEffectInfo>();

		MBucket buck = ModelManager.GetBucket(KEY_BUCKET_NAME);
		// A missing bucket leaves an empty map stamped with the current load count, so no retry
		// happens until the next load.
		if (buck == null) {
			return;
		}

		foreach (string str in buck.lines) {
			if (str == null) {
				continue;
			}
			
			string[] aryStr = str.Split(MData.COMMA_DELIMITER);
			
			// Lines with any other field count are dropped silently.
			if (aryStr.Length != 4) {
				// just skip.
				continue;
			}

			StatusEffectInfo sei = new StatusEffectInfo();
			sei.id = aryStr[0];
			sei.scriptName = aryStr[1];
			sei.spriteName = aryStr[2];

			// On a parse failure TryParse writes 0, so greylevel falls back to 0.
			if (float.TryParse(aryStr[3], out sei.greylevel)) {
			} else {
				// gray level unknown.
			}

			// A later line with the same id replaces an earlier one.
			s_mpStrSei[sei.id] = sei;
		}
	}
}
