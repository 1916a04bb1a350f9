/*
 * Builds an effect from a JSON object whose optional object-valued "code" field becomes an
 * MStatAdjustments of enchantment values. Keys starting with "enchantments." are routed to that
 * object, and a missing one is created on demand. The full description joins, with blank lines
 * between them, a bold name, the plain description, the formatted enchantments in blue and the
 * "bluetext" in blue, then passes the whole string through MCommand.MadlibString.
 */
using System;
using UnityEngine;
using MiniJSON;
using System.Text;

using UnityEngine.UI;

public class MEffect : MData {
    public MEffect(string id, JSONObject js) : base(Category.EFFECT, id, js.ToDictionary()) {

        if (js.HasField("code")) {
            // since we got here from a ModelManager, assume the effect has been pre-validated

            JSONObject jsCode = js.GetField("code");

            // A "code" field that is not an object leaves code null.
            if (jsCode.IsObject) {
                // object code...
                code = new MStatAdjustments(id + "[code]", jsCode.ToDictionary());
            }
        }
    }

    public MStatAdjustments code { get; private set; }

    public override MData ResolveSubData(string strKey, out string strKeyOut) {
        if (strKey.StartsWith("enchantments.")) {
            if (code == null) {
                code = new MStatAdjustments();
            }

            // "enchantments." is 13 characters long, so "enchantments.fire" becomes key "fire" on
            // the code object.
            strKeyOut = strKey.Substring(13);
            return code;
        }

        strKeyOut = strKey;
        return this;
    }

    /// <summary>
    /// Returns 0 when there is no code, or when the key is absent or not an integer.
    /// </summary>
    public int GetDelta(string strKey) {
        if (code == null) {
            return 0;
        }

        return code.GetInt(strKey, 0, false);
    }

    public string StrDescription() {
        return GetString("description", string.Empty);
    }

    /// <summary>
    /// nCount multiplies the numeric values in the text. Null means nothing to show, so callers can
    /// skip the section.
    /// </summary>
    public string StrEnchantments(int nCount = 1) {
        if (code == null) {
            return null;
        }
        StringBuilder strb = new StringBuilder();
        code.Format(strb, nCount);

        if (strb.Length == 0) {
            return null;
        }

        return strb.ToString();
    }

    public string StrBlueText() {
        if (code == null) {
            return null;
        }

        return code.StrBlueText();
    }

    public string StrFullDescription(int count) {
        return StrFullDescriptionInternal(count, fName: true);
    }

    public string StrFullDescriptionNoName(int count) {
        return StrFullDescriptionInternal(count, fName: false);
    }

    string StrFullDescriptionInternal(int count, bool fName) {
        StringBuilder strb = new StringBuilder();

        // name
        if (fName) {
            strb.Append("<b>");
            strb.Append(this.name);
            strb.Append("</b>");
        }

        // desc
        string strDescription = this.StrDescription();
        // A missing description comes back as an empty string, which passes this check, so a name
        // shown before it still gets a separator.
        if (strDescription != null) {
            if (strb.Length > 0) {
                strb.Append("\n\n");
            }

            strb.Append(strDescription);
        }

        // enchantments
        string strEnchantments = this.StrEnchantments(count);
        if (strEnchantments != null) {
            if (strb.Length > 0) {
                strb.Append("\n\n");
            }

            strb.Append("<b><color=blue>");
            strb.Append(strEnchantments);
            strb.Append("</color></b>");
        }

        string strBluetext = this.StrBlueText();
        if (strBluetext != null) {
            if (strb.Length > 0) {
                strb.Append("\n\n");
            }

            strb.Append("<b><color=blue>");
            strb.Append(strBluetext);
            strb.Append("</color></b>");
        }

        // The assembled string, rich-text tags included, goes through MCommand.MadlibString as the
        // last step.
        return MCommand.MadlibString(strb.ToString());
    }
}
