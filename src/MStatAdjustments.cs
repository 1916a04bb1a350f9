/*
 * Holds enchantment keys with their values and renders them as linked rich-text lines. Each line
 * uses the key's template from EnchantmentsLookup, where a '*' marks the spot for the value times
 * a count. Marker characters just before the star decide how the sign is shown.
 */
using MiniJSON;
using System;
using System.Collections.Generic;
using System.Text;

public class MStatAdjustments : MData {
    public MStatAdjustments(string id, Dictionary<string, string> data)
        : base(Category.STAT_ADJUSTMENTS, id, data) {
    }
    /// <summary>
    /// The parameterless form gets the id "enchantments".
    /// </summary>
    public MStatAdjustments()
        : base(Category.STAT_ADJUSTMENTS, "enchantments") {
    }

    public MStatAdjustments Clone() {
        MStatAdjustments res = new MStatAdjustments(id, data.Clone());
        return res;
    }

    public void Format(StringBuilder strb, int nCount = 1) {
        bool fFirst = true;

        foreach (string strEnchantmentOn in GetDataKeys()) {
            string s = EnchantmentsLookup.StrDescFromEnchantment(strEnchantmentOn);
            // An unknown key is shown by its own name, while a key mapped to an empty description
            // is left out.
            if (s == null) {
                s = strEnchantmentOn;
            } else if (string.IsNullOrEmpty(s)) {
                continue;
            }

            if (!fFirst) {
                strb.Append('\n');
            }

            strb.Append("<link=ench:");
            strb.Append(strEnchantmentOn);
            strb.Append(">");

            int iStar = s.IndexOf('*');
            if (iStar >= 0) {
                int iStarNext = iStar + 1;

                bool fNegativeCounts = false;
                bool fPlus = false;
                // The loop walks back over '>' and '+' markers directly before the star and moves
                // iStar onto the first one, so the markers are not copied. Template "Armor +*"
                // with value 2 and count 3 gives "Armor +6".
                for ( ; iStar > 0; iStar--) {
                    char c = s[iStar - 1];
                    if (c == '>') {
                        fNegativeCounts = true;
                    } else if (c == '+') {
                        fPlus = true;
                    } else {
                        break;
                    }
                }

                // A value that is not an integer is shown as stored, without being multiplied.
                string strEnchantmentValue = GetString(strEnchantmentOn, null, true);
                int nValue;
                if (int.TryParse(strEnchantmentValue, out nValue)) {
                    int nTotal = nValue * nCount;
                    // With '>', a negative total shows as positive: "Slow >*" with value -2 gives
                    // "Slow 2". Without '>', the '+' is dropped, so "Armor +*" with value -2 gives
                    // "Armor -2".
                    if (nTotal < 0) {
                        if (fNegativeCounts) {
                            nTotal = -nTotal;
                        } else {
                            fPlus = false;
                        }
                    }

                    strEnchantmentValue = nTotal.ToString();
                }

                strb.Append(s, 0, iStar);

                if (fPlus) {
                    strb.Append('+');
                }

                strb.Append(strEnchantmentValue);
                strb.Append(s, iStarNext, s.Length - iStarNext);
            } else {
                strb.Append(s);
            }

            // Each line is wrapped in a link whose id is "ench:" plus the key, and lines are
            // separated by a newline.
            strb.Append("</link>");

            fFirst = false;
        }
    }

    public string StrBlueText() {
        return GetString("bluetext", null, false);
    }
}
