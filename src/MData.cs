/*
 * Stores a categorized model object's properties as string keys and string values, with typed
 * accessors that parse and format those strings. Arrays are kept as one comma-joined string with
 * embedded commas escaped, and SplitArray and JoinArray convert between the two forms. Subclasses
 * can override ResolveSubData, GetString, SetString and HasKey to send some keys to other MData
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class MData {
    public enum Category {
        INVALID = 0,
        COMMAND,
        CONDITION,
        EXPRESSION,
        ACTOR,
        BUCKET,
        COMBAT_SKILL,
        EFFECT,
        FLAGS,
        INVENTORY_ITEM,
        ITEM,
        PARTICLE_SYSTEM,
        PLAYER,
        PROJECTILE,
        SAVESTATE,
        SCRIPT,
        SKILL,
        SKILL_LEVEL,
        STAT_ADJUSTMENTS,
        STORE,
        WAA,
        WAA_ELEMENT,
    }

    public static readonly char[] COMMA_DELIMITER = { ',' };
    public const string NOID = "_";
    public const string NONAME = "noname";

    public const string BAD_KEY = "__badkey";
    public const string BADSTR = "__BADSTR__";

    public string id;
    public MData.Category category;
    /// <summary>
    /// Every value, including "id", is held as a string and converted on each read.
    /// </summary>
    public Dictionary<string, string> data;
    /// <summary>
    /// When true, SetInt or SetBool with zero deletes the key instead of storing "0", so a later
    /// read returns the caller's default.
    /// </summary>
    public bool removeZeroes = true;

    public MData(Category c, string i) {
        category = c;
        id = i;

        data = new Dictionary<string, string>();
        data["id"] = id;
    }

    /// <summary>
    /// The given dictionary is kept as is, not copied, so adding "id" here also changes the
    /// caller's dictionary.
    /// </summary>
    public MData(Category c, string i, Dictionary<string, string> d) {
        category = c;
        data = d;
        id = i;

        if (!data.ContainsKey("id")) {
            data["id"] = id;
        }
    }

    public string name { get {
        return GetString("name", NONAME, false);
    }}

    public virtual void Clear() {
        data.Clear();
    }

    public override string ToString() {
        // Produces text such as "ITEM(sword,noname)"; the leading empty string makes the enum
        // append by name.
        return string.Empty + category + "(" + id + "," + name + ")";
    }

    public virtual string Dump() {
        String str = this.ToString();
        foreach (KeyValuePair<string, string> kv in this.data) {
            str += "\n" + kv.Key + ": " + kv.Value;
        }
        return str;
    }

    /// <summary>
    /// The base class returns itself with the key unchanged. Overrides may point a prefixed key at
    /// another object and strip the prefix.
    /// </summary>
    public virtual MData ResolveSubData(string strKey, out string strKeyOut) {
        strKeyOut = strKey;
        return this;
    }

    /// <summary>
    /// Skips "id" and "name", plus any key with no ASCII letter or digit, such as "_". IsMatch
    /// searches the whole key, so a key like "a_b" is kept.
    /// </summary>
    public List<string> GetDataKeys() {
        List<string> res = new List<string>();
        foreach (string str in this.data.Keys) {
            if (str == "id" || str == "name") {
                continue;
            }
            if (!Regex.IsMatch(str, "[A-Za-z0-9]")) {
                continue;
            }

            res.Add(str);
        }
        return res;
    }

    public virtual bool HasKey(string key) {
        return data.ContainsKey(key);
    }

    public void RemoveKey(string key) {
        if (data.ContainsKey(key)) {
            data.Remove(key);
        }
    }

    /// <summary>
    /// Matches are gathered first because removing entries while enumerating Keys would throw.
    /// </summary>
    public void RemoveKeysWithPrefix(string strPrefix) {
        List<string> astrToRemove = null;
        foreach (string str in data.Keys) {
            if (!str.StartsWith(strPrefix)) {
                continue;
            }
            if (astrToRemove == null) {
                astrToRemove = new List<string>();
            }
            astrToRemove.Add(str);
        }

        if (astrToRemove == null) {
            return;
        }

        foreach (string str in astrToRemove) {
            RemoveKey(str);
        }
    }

    public string GetAndRemoveString(string key, string def = null)
    {
        string ret;
        if (data.TryGetValue(key, out ret)) {
            data.Remove(key);
            return ret;
        }
        return def;
    }

    /// <summary>
    /// An absent key gives defval, but a key that is present returns its stored value even when
    /// that value is empty.
    /// </summary>
    public virtual string GetString(string key, string defval = "", bool warnIfNotFound = true) {
        string ret = defval;

        if (data.ContainsKey(key)) {
            ret = data[key];
        }

        return ret;
    }

    public virtual void SetString(string key, string nv) {
        data[key] = nv;
    }

    /// <summary>
    /// Missing, empty or unparsable text gives defval: "12" yields 12, while "1.5" yields
    /// int.MinValue by default.
    /// </summary>
    public virtual int GetInt(string key, int defval = int.MinValue, bool warnIfNotFound = true) {
        string strVal = GetString(key, null, warnIfNotFound);

        if (string.IsNullOrEmpty(strVal)) {
            return defval;
        }

        int v;
        if (int.TryParse(strVal, out v)) {
            return v;
        }

        return defval;
    }

    public void SetInt(string key, int nv) {
        if (removeZeroes && nv == 0) {
            data.Remove(key);
        } else {
            data[key] = Convert.ToString(nv);
        }
    }

    /// <summary>
    /// Any nonzero integer reads as true, and text that will not parse falls back to the default.
    /// </summary>
    public bool GetBool(string key, bool defval = false, bool warnIfNotFound = true) {
        return (GetInt(key, defval ? 1 : 0, warnIfNotFound) != 0);
    }

    public void SetBool(string key, bool val) {
        SetInt(key, val ? 1 : 0);
    }

    /// <summary>
    /// A missing or unparsable value returns int.MinValue converted to float unless a default is
    /// passed.
    /// </summary>
    public float GetFloat(string key, float defval = int.MinValue, bool warnIfNotFound = true) {
        string strVal = GetString(key, string.Empty, warnIfNotFound);

        if (string.IsNullOrEmpty(strVal)) {
            return defval;
        }

        float v;
        if (float.TryParse(strVal, out v)) {
            return v;
        }

        return defval;
    }

    public void SetFloat(string key, float nv) {
        data[key] = Convert.ToString(nv);
    }

    // CSTR: this assumes that all flags were created with a prefix then a # then a number
    public int CstrCountFlags(string strKeyPrefix) {
        // if they didn't want a prefix, we can just count all happy keys
        if (string.IsNullOrEmpty(strKeyPrefix)) {
            // With no prefix, every key is counted, including "id".
            return data.Count;
        }

        int cstr = 0;

        foreach (string str in data.Keys) {
            if (str.StartsWith(strKeyPrefix)) {
                cstr++;
            }
        }

        return cstr;
    }
    
    /// <summary>
    /// A missing key yields an empty list, because empty elements are dropped.
    /// </summary>
    public List<string> GetArray(string key) {
        string strVal = GetString(key, string.Empty, false);
        List<string> ret = SplitArray(strVal, true);
        return ret;
    }

    public void SetArray(string key, List<string> items) {
        SetString(key, JoinArray(items));
    }

    /// <summary>
    /// The value is trimmed and whitespace-unescaped, then appended. Storing "c,d" onto "a,b" gives
    /// "a,b,c\,d".
    /// </summary>
    public void AddToArray(string key, string v) {
        v = TrimMore(v);

        List<string> astr = HasKey(key) ? GetArray(key) : new List<string>();
        astr.Add(v);
        SetArray(key, astr);
    }

    public void CopyNoOverwrite(MData dataIn) {
        // foreach key in the passed in items that we don't have...
        foreach (KeyValuePair<string, string> kvp in dataIn.data) {
            if (!data.ContainsKey(kvp.Key)) {
                // add it
                data[kvp.Key] = kvp.Value;
            }
        }
    }

    // COMMAS are SEPARATORS, but can also be escaped.
    public static List<string> SplitArray(string ins, bool fRemoveEmpty = false) {

        // For example, "a\,b, c" becomes "a__FAKE_COMMA__b, c", splits into two parts and trims to
        // "a,b" and "c".
        List<string> astr = new List<string>();

        // hide escaped commas before splitting
        ins = ins.Replace("\\,", "__FAKE_COMMA__");
        // An empty input splits into one empty element, which is kept unless fRemoveEmpty is set.
        string[] ss = ins.Split(COMMA_DELIMITER);
        foreach (string str in ss) {
            // trim 
            string trimmed = TrimMore(str);

            // Trimming happens before this check, so whitespace-only elements are dropped too.
            if (fRemoveEmpty && string.IsNullOrEmpty(trimmed)) {
                continue;
            }

            // Revert the fake comma
            trimmed = trimmed.Replace("__FAKE_COMMA__", ",");

            // Then handle any unescaping
            trimmed = UnescapeComma(trimmed);

            astr.Add(trimmed);
        }
        return astr;
    }

    /// <summary>
    /// Each element has its commas escaped, so SplitArray restores it. An empty list gives an empty
    /// string.
    /// </summary>
    public static string JoinArray(List<string> a) {
        string ret = string.Empty;

        bool fFirst = true;
        foreach (string s in a) {
            if (!fFirst) {
                ret += ",";
            }
            ret += EscapeComma(s);
            fFirst = false;
        }

        return ret;
    }

    public static string EscapeComma(string s) {
        return s.Replace(",", "\\,");
    }

    public static string UnescapeComma(string s) {
        return s.Replace("\\,", ",");
    }

    public static string EscapeQuote(string s) {
        return s.Replace("\"", "\\\"");
    }

    public static string UnescapeQuote(string s) {
        return s.Replace("\\\"", "\"");
    }

    public static string UnescapeWhitespace(string s) {
        string ret = s;

        // Each double-backslash form is replaced before its single form. Otherwise "\\r" would
        // lose only its last two characters and leave a stray backslash. Carriage returns are
        // deleted, while newlines and tabs become real characters.
        ret = ret.Replace("\\\\r", string.Empty);
        ret = ret.Replace("\\r", string.Empty);
        ret = ret.Replace("\\\\n", "\n");
        ret = ret.Replace("\\n", "\n");
        ret = ret.Replace("\\\\t", "\t");
        ret = ret.Replace("\\t", "\t");

        return ret;
    }

    public static string TrimMore(string s) {
        // we need to be careful about escaped strings so we don't trim whitespace
        // that was intentional.  "cherry\\n  pie" should not have this space
        // destroyed.

        string ret = UnescapeWhitespace(s);
        // Escapes are turned into real whitespace before Trim, so an escaped newline at either end
        // is then removed, while interior ones survive.
        return ret.Trim();
    }
}
