/*
 * Maps enchantment ids to description text, loading the "enchantments" bucket lazily on the first
 * lookup. Each bucket line splits at its first comma into a trimmed id and a trimmed description.
 * Clear empties the map and resets the flag so the next lookup reloads.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

using UnityEngine.UI;

public class EnchantmentsLookup {
    public EnchantmentsLookup() {
    }

    public static string StrDescFromEnchantment(string strEnchantment) {
        if (!s_fLoaded) {
            Load();
        }

        string ret;
        if (s_mpIdDesc.TryGetValue(strEnchantment, out ret)) {
            return ret;
        }

        return null;
    }

    static void Load() {
        // The flag is set before fetching, so a missing bucket is not retried until Clear.
        s_fLoaded = true;

        MBucket bucket = ModelManager.GetBucket("enchantments");
        if (bucket == null) {
            return;
        }

        foreach (string line in bucket.lines) {
            int iComma = line.IndexOf(',');
            if (iComma < 0) {
                continue;
            }

            // Dictionary.Add throws if an id repeats.
            s_mpIdDesc.Add(line.Substring(0, iComma).Trim(), line.Substring(iComma + 1).Trim());
        }
    }

    public static void Clear() {
        s_mpIdDesc.Clear();
        s_fLoaded = false;
    }

    static Dictionary<string, string> s_mpIdDesc = new Dictionary<string, string>();
    static bool s_fLoaded = false;
}
