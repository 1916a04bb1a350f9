/*
 * Maps an item slot code to its description, read from the lines of the "itemtypes" bucket. Each
 * line holds a code, a comma, then the description.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MSlotDescription {
	private static Dictionary<string, string> s_mpSlotDesc;

	/// <summary>
	/// Refresh rebuilds the map whenever ModelManager's load count differs from this value.
	/// </summary>
	private static int s_cLoad = -1;

	public MSlotDescription() {
	}

	public static string StrDescribeSlot(string strSlot) {
		Refresh();
		if (ReferenceEquals(s_mpSlotDesc, null)) {
			return null;
		}

		string strDesc;
		if (s_mpSlotDesc.TryGetValue(strSlot, out strDesc)) {
			return strDesc;
		}

		return null;
	}

	private static void Refresh() {
		if (ModelManager.Instance.loadCount != s_cLoad) {
			// A missing or empty bucket leaves an empty map, so lookups return null.
			s_mpSlotDesc = new Dictionary<string, string>();
			MBucket h_itemtypes = ModelManager.GetBucket("itemtypes");
			if (!ReferenceEquals(h_itemtypes, null) && !ReferenceEquals(h_itemtypes.lines, null) && h_itemtypes.lines.Count > 0) {
				foreach (string strLine in h_itemtypes.lines) {
					// The line is split at its first comma, so "hat,Head, top" gives code "hat"
					// and description "Head, top". Lines with no comma or ending in the comma are
					// skipped, and a repeated code keeps the last line's description.
					int indexComma = strLine.IndexOf(',');
					if (indexComma < 0 || indexComma >= strLine.Length-1) {
						continue;
					}
					string strCode = strLine.Substring(0, indexComma);
					string strDesc = strLine.Substring(indexComma + 1);
					s_mpSlotDesc[strCode] = strDesc;
				}
			}
		}
	}
}
