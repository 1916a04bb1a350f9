/*
 * Holds a list of text lines built from a JSON array, handed out at random or by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class MBucket : MData {
	public List<string> lines = new List<string>();

	/// <summary>
	/// Non-array JSON leaves lines empty; numbers are rounded, so 2.6 becomes "3".
	/// </summary>
	public MBucket(string i, JSONObject js) : base(MData.Category.BUCKET, i) {
		if (js.IsArray) {
			foreach (JSONObject j in js.list) {
				if (j.IsString) {
					lines.Add(j.str);
				} else if (j.IsNumber) {
					lines.Add(Mathf.RoundToInt(j.n).ToString());
				} else if (j.IsBool) {
					lines.Add(j.b.ToString());
				} else {
					lines.Add(j.ToString());
				}
			}
		}
	}

	/// <summary>
	/// Empty or out-of-range requests return a bracketed message instead of throwing.
	/// </summary>
	public string StrRandom() {
		if (lines.Count < 1)
			return "[BUCKET " + id + " IS EMPTY]";
		return lines[UnityEngine.Random.Range(0, lines.Count)];
	}

	public string StrIndex(int iStr) {
		if (iStr < 0 || lines.Count <= iStr)
			return "[BUCKET " + id + " index out of range: " + iStr + "]";
		return lines[iStr];
	}
}
