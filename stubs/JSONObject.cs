// Stand-in for the outside JSONObject library (a JSON value tree): only the members that src/ calls.
// Parsing hands on to System.Text.Json; strings are kept unescaped in `str` and escaped again by ToString.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

public class JSONObject {
	public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

	// A list of keys that MItem also reads as a string[].
	public class KeyList : List<string> {
		public static implicit operator string[](KeyList k) { return k == null ? null : k.ToArray(); }
	}

	public Type type;
	public string str;
	public bool b;
	double d;
	// OBJECT keeps keys and list in parallel; ARRAY has only list; other types have neither.
	public KeyList keys;
	public List<JSONObject> list;

	public float n { get { return (float)d; } }
	public bool IsObject { get { return type == Type.OBJECT; } }
	public bool IsArray { get { return type == Type.ARRAY; } }
	public bool IsString { get { return type == Type.STRING; } }
	public bool IsNumber { get { return type == Type.NUMBER; } }
	public bool IsBool { get { return type == Type.BOOL; } }

	// Both callers of the empty form add fields to it, so it starts as an object.
	public JSONObject() : this(Type.OBJECT) {}

	public JSONObject(Type t) {
		type = t;
		if (t == Type.OBJECT) { keys = new KeyList(); }
		if (t == Type.OBJECT || t == Type.ARRAY) { list = new List<JSONObject>(); }
	}

	// Throws on text that is not JSON.
	public JSONObject(string text) {
		using (JsonDocument doc = JsonDocument.Parse(text)) {
			CopyFrom(doc.RootElement);
		}
	}

	// The form SavedGame calls, never strict: text that is not JSON (a cut-off file) gives an empty
	// object, which has no fields. The other arguments change nothing here.
	public JSONObject(string text, int maxDepth, bool storeExcessLevels, bool strict) {
		try {
			using (JsonDocument doc = JsonDocument.Parse(text)) {
				CopyFrom(doc.RootElement);
			}
		} catch (JsonException) {
			type = Type.OBJECT;
			keys = new KeyList();
			list = new List<JSONObject>();
		}
	}

	public static JSONObject Create() { return new JSONObject(); }

	// Returns null on text that is not JSON.
	public static JSONObject Create(string text) {
		try { return new JSONObject(text); } catch (JsonException) { return null; }
	}

	void CopyFrom(JsonElement e) {
		switch (e.ValueKind) {
		case JsonValueKind.Object:
			type = Type.OBJECT; keys = new KeyList(); list = new List<JSONObject>();
			foreach (JsonProperty p in e.EnumerateObject()) {
				JSONObject child = new JSONObject(Type.NULL);
				child.CopyFrom(p.Value);
				keys.Add(p.Name); list.Add(child);
			}
			break;
		case JsonValueKind.Array:
			type = Type.ARRAY; list = new List<JSONObject>();
			foreach (JsonElement item in e.EnumerateArray()) {
				JSONObject child = new JSONObject(Type.NULL);
				child.CopyFrom(item);
				list.Add(child);
			}
			break;
		case JsonValueKind.String: type = Type.STRING; str = e.GetString(); break;
		case JsonValueKind.Number: type = Type.NUMBER; d = e.GetDouble(); break;
		case JsonValueKind.True: type = Type.BOOL; b = true; break;
		case JsonValueKind.False: type = Type.BOOL; b = false; break;
		default: type = Type.NULL; break;
		}
	}

	public bool HasField(string key) { return keys != null && keys.Contains(key); }

	// Null when this is not an object or has no such key.
	public JSONObject GetField(string key) {
		int i = keys == null ? -1 : keys.IndexOf(key);
		return i < 0 ? null : list[i];
	}

	public JSONObject this[string key] { get { return GetField(key); } }

	// Sets x to the field's value, or to fallback when the field is missing or of another type.
	public void GetField(ref int x, string key, int fallback) {
		JSONObject js = GetField(key);
		x = js != null && js.IsNumber ? (int)js.d : fallback;
	}

	public void GetField(ref string x, string key, string fallback) {
		JSONObject js = GetField(key);
		x = js != null && js.IsString ? js.str : fallback;
	}

	public void AddField(string key, JSONObject value) {
		keys.Add(key);
		list.Add(value ?? new JSONObject(Type.NULL));
	}

	public void AddField(string key, string value) { AddField(key, StringNode(value)); }

	public void AddField(string key, int value) {
		JSONObject js = new JSONObject(Type.NUMBER);
		js.d = value;
		AddField(key, js);
	}

	public void Add(string value) { list.Add(StringNode(value)); }

	static JSONObject StringNode(string value) {
		JSONObject js = new JSONObject(value == null ? Type.NULL : Type.STRING);
		js.str = value;
		return js;
	}

	// Scalar fields as strings (numbers as written, bools as "1"/"0", which MData.GetBool reads);
	// nested objects, arrays and nulls are left out. Null when this is not an object.
	public Dictionary<string, string> ToDictionary() {
		if (type != Type.OBJECT) { return null; }
		Dictionary<string, string> dict = new Dictionary<string, string>();
		for (int i = 0; i < keys.Count; i++) {
			JSONObject js = list[i];
			if (js == null) { continue; }
			if (js.IsString) { dict[keys[i]] = js.str; }
			else if (js.IsNumber) { dict[keys[i]] = NumberText(js.d); }
			else if (js.IsBool) { dict[keys[i]] = js.b ? "1" : "0"; }
		}
		return dict;
	}

	static string NumberText(double v) {
		if (v == Math.Floor(v) && Math.Abs(v) < 1e15) { return ((long)v).ToString(CultureInfo.InvariantCulture); }
		return v.ToString("R", CultureInfo.InvariantCulture);
	}

	public override string ToString() { return ToString(false); }

	public string ToString(bool pretty) {
		StringBuilder sb = new StringBuilder();
		Write(sb, pretty, 0);
		return sb.ToString();
	}

	void Write(StringBuilder sb, bool pretty, int depth) {
		switch (type) {
		case Type.STRING: WriteString(sb, str); return;
		case Type.NUMBER: sb.Append(NumberText(d)); return;
		case Type.BOOL: sb.Append(b ? "true" : "false"); return;
		case Type.NULL: sb.Append("null"); return;
		}
		bool fObject = type == Type.OBJECT;
		sb.Append(fObject ? '{' : '[');
		for (int i = 0; i < list.Count; i++) {
			if (i > 0) { sb.Append(','); }
			if (pretty) { sb.Append('\n').Append('\t', depth + 1); }
			if (fObject) {
				WriteString(sb, keys[i]);
				sb.Append(pretty ? ": " : ":");
			}
			if (list[i] == null) { sb.Append("null"); } else { list[i].Write(sb, pretty, depth + 1); }
		}
		if (pretty && list.Count > 0) { sb.Append('\n').Append('\t', depth); }
		sb.Append(fObject ? '}' : ']');
	}

	static void WriteString(StringBuilder sb, string s) {
		sb.Append('"');
		foreach (char c in s) {
			switch (c) {
			case '"': sb.Append("\\\""); break;
			case '\\': sb.Append("\\\\"); break;
			case '\n': sb.Append("\\n"); break;
			case '\r': sb.Append("\\r"); break;
			case '\t': sb.Append("\\t"); break;
			default:
				if (c < ' ') { sb.Append("\\u").Append(((int)c).ToString("x4")); } else { sb.Append(c); }
				break;
			}
		}
		sb.Append('"');
	}
}
