/*
 * Holds a named collection of elements parsed from a JSON object's "elements" field; each element
 * keeps its key as id plus its own data. Clone copies the collection and every element from their
 * cloned data. Lookups find an element by exact id, or by id prefix with an optional condition
 * that MExpression evaluates.
 */
using System;
using System.Collections.Generic;

public class MWaa : MData {
	public class MElement : MData {
		public int version {
			get;
			private set;
		}
		public string waaid {
			get;
			private set;
		}

		public MElement(string i, Dictionary<string, string> d) : base(Category.WAA_ELEMENT, i, d) {
			removeZeroes = false;
			waaid = GetString("waaid", null, true);
		}

		public MElement Clone() {
			MElement e = new MElement(id, data.Clone());
			return e;
		}

		/// <summary>
		/// version starts at 0 and only Touch raises it, so a cloned element starts again at 0.
		/// </summary>
		public void Touch() {
			++version;
		}
	}

	public List<MElement> elements = new List<MElement>();

	public MWaa(string i, JSONObject js) : base (Category.WAA, i, js.ToDictionary()) {
		JSONObject jsElements = js.GetField("elements");
		if (!ReferenceEquals(jsElements, null) && !ReferenceEquals(jsElements.keys, null)) {
			foreach (string key in jsElements.keys) {
				JSONObject jsElement = jsElements[key];
				elements.Add(new MElement(key, jsElement.ToDictionary()));
			}
		}
	}

	/// <summary>
	/// Clone uses this constructor so elements are copied from the existing list rather than parsed
	/// again.
	/// </summary>
	private MWaa(string id, Dictionary<string, string> d) : base(Category.WAA, id, d) {}

	public MWaa Clone() {
		MWaa w = new MWaa(id, data.Clone());
		foreach (MElement e in elements) {
			w.elements.Add(e.Clone());
		}
		return w;
	}

	public MElement ElementForId(string strId) {
		return elements.Find((e)=> { return e.id == strId; });
	}

	/// <summary>
	/// Returns the first element, in list order, whose id starts with strId and whose "condition"
	/// is empty or evaluates to non-zero. For example, with "key_a" (condition false) and "key_b"
	/// (no condition), the prefix "key_" gives "key_b".
	/// </summary>
	private MElement ElementConditionedInStartingWithId(string strId) {
		foreach (MElement el in elements) {
			if (!el.id.StartsWith( strId )) {
				continue;
			}
			string strCondition = el.GetString("condition", null, false);
			if (string.IsNullOrEmpty(strCondition)) {
				return el;
			}
			int val = MExpression.Evaluate(strCondition);
			if (val != 0) {
				return el;
			}
		}
		return null;
	}

	/// <summary>
	/// Searches only the waa with id "aaa_coldstorage" and returns null when it is not found.
	/// </summary>
	public static MElement ElementFromColdStorage(string strId) {
		MWaa mWAA_ColdStorage = ModelManager.GetWaa("aaa_coldstorage");
		if (ReferenceEquals(mWAA_ColdStorage, null)) {
			return null;
		}
		return mWAA_ColdStorage.ElementConditionedInStartingWithId(strId);
	}
}
