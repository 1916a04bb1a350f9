/*
 * Holds one item's properties as a flat MData key/value table, with an optional separate
 * enchantments table, and turns them into typed values and tooltip text. Items are built either
 * from a full JSON object, or in Deserialize as a Clone of a catalog item fetched from
 * ModelManager by parent id, with quantity and the new flag applied. Serialize writes the
 * enchantments under the same key the JSON constructor reads. Static counters, shared across the
 * class, hand out increasing inventory ids and timestamps.
 */
using System.Text;
using UnityEngine;

public class MItem : MData
{
	/// <summary>
	/// Returned by invid when no "invid" key is stored; the id counter starts at 1, above this
	/// value.
	/// </summary>
	public const int INVID_INVALID = 0;
	public const int TIMESTAMP_INVALID = -1;

	/// <summary>
	/// Chooses the layout of StrFullDescriptionInternal; flags combine with | and are tested with
	/// the F extension, which needs every bit of its argument set.
	/// </summary>
	[System.Flags]
	public enum DescFlags
	{
		None	        = 0x00,
		Name			= 0x01,
		DescriptionLast = 0x02,
		NoSellValue		= 0x04,
	}

	/// <summary>
	/// The whole JSON object goes to the base table; only an "enchantments" field that is a JSON
	/// object is also turned into the enchantments table.
	/// </summary>
	public MItem(string id, JSONObject js)
	: base(MData.Category.ITEM, id, js.ToDictionary())
	{
		string[] aKeys = js.keys;
		for (int i = 0; i < aKeys.Length; i++)
		{
			string key = aKeys[i];
			if (key == "enchantments")
			{
				JSONObject jsEchant = js.GetField(key);
				if (jsEchant.IsObject)
				{
					enchantments = new MStatAdjustments("enchantments", jsEchant.ToDictionary());
				}
				else if (jsEchant.IsArray)
				{
				}
			}
		}
	}

	/// <summary>
	/// Lets Clone build an item straight from a copied dictionary without reparsing JSON.
	/// </summary>
	private MItem(string id, System.Collections.Generic.Dictionary<string,string> data)
	: base(MData.Category.ITEM, id, data)
	{
	}

	public MStatAdjustments enchantments
	{
		get;
		private set;
	}

	/// <summary>
	/// Sets the value that the next read of invidNew returns.
	/// </summary>
	public static void SetNextInvid(int invidNext)
	{
		s_invidNext = invidNext;
	}

	public static int invidNew
	{
		// Post-increment: with a next value of 5, this returns 5 and leaves 6 for the following
		// call.
		get { return s_invidNext++; }
	}

	public static void SetNextTimestamp(int timestampNext)
	{
		s_timestampNext = timestampNext;
	}

	public static int timestampNew
	{
		get { return s_timestampNext++; }
	}

	/// <summary>
	/// Returns the index of the first character outside quotes, &lt;...&gt; tags and stray '&gt;'
	/// characters; for "&lt;b&gt;Sword&lt;/b&gt;" the tag is skipped and 3, the 'S', is returned.
	/// If every character is skipped it returns 0, so the whole string is compared.
	/// </summary>
	private static int IchSkipNonDisplayed(string str)
	{
		for (int i=0 ; i<str.Length ; i++)
		{
			char ch = str[i];
			if (ch == '"')
			{
				continue;
			}
			if (ch == '<')
			{
				// skip text
				for (i++ ; i<str.Length ; i++)
				{
					ch = str[i];
					if (ch == '>')
					{
						break;
					}
				}
			}
			if (str[i] == '>')
			{
				continue;
			}
			return i;
		}
		return 0;
	}

	/// <summary>
	/// Both empty compare equal; one null or empty string sorts after any non-empty one, so blank
	/// names go to the end of the list.
	/// </summary>
	public static int NCmpAlphaSort(string str0, string str1)	// compare function for List.Sort
	{
		bool fIsEmpty0 = string.IsNullOrEmpty(str0);
		bool fIsEmpty1 = string.IsNullOrEmpty(str1);

		if (fIsEmpty0)
		{
			if (fIsEmpty1)
			{
				return 0;
			}
		}
		if (fIsEmpty0)
		{
			return 1;
		}
		if (fIsEmpty1)
		{
			return -1;
		}

		// HACK: skip formatting characters in names when sorting, so items sort properly
		int chFirstAlpha0 = IchSkipNonDisplayed(str0);
		int chFirstAlpha1 = IchSkipNonDisplayed(str1);
		// The compare length is the longer of the two remainders; string.Compare clamps it to what
		// is left in each string.
		return string.Compare(str0, chFirstAlpha0, str1, chFirstAlpha1, System.Math.Max(str0.Length - chFirstAlpha0, str1.Length - chFirstAlpha1), System.StringComparison.CurrentCultureIgnoreCase);
	}

	/// <summary>
	/// Routes keys under "enchantments." to the enchantments table, creating an empty one on first
	/// use so writes to it succeed.
	/// </summary>
	public override MData ResolveSubData(string strKey, out string strKeyOut)
	{
		if (strKey.StartsWith("enchantments."))
		{
			if (enchantments == null)
			{
				enchantments = new MStatAdjustments();
			}
			// Strips the 13-character "enchantments." prefix, so "enchantments.str" becomes "str".
			strKeyOut = strKey.Substring(13);
			return enchantments;
		}
		strKeyOut = strKey;
		return this;
	}

	/// <summary>
	/// The clone gets the result of data.Clone() and its own enchantments.Clone(), so changing
	/// quantity or flags on it goes through those copies.
	/// </summary>
	public MItem Clone()
	{
		MItem item = new MItem(id, data.Clone());
		if (enchantments != null)
		{
			item.enchantments = enchantments.Clone();
		}
		return item;
	}

	public string cat
	{
		get { return GetString("category"); }
	}

	public string slot
	{
		get { return GetString("slot"); }
	}

	public bool isStackable
	{
		get { return GetBool("stackable"); }
	}

	public int sellValue
	{
		get { return GetInt("sellvalue"); }
	}

	public int buyValue
	{
		get
		{
			// int.MinValue marks a missing key, so a stored int.MinValue also counts as missing;
			// with no buy value and sellvalue 7, the result is 70.
			int nBuyValue = GetInt("buyvalue", int.MinValue);
			return (nBuyValue != int.MinValue) ? nBuyValue : sellValue * 10;
		}
		set
		{
			SetInt("buyvalue", value);
		}
	}

	public int quantity
	{
		// An item with no "qty" key counts as a single item.
		get { return GetInt("qty", 1); }
		set { SetInt("qty", value); }
	}

	public int invid
	{
		get { return GetInt("invid", INVID_INVALID); }
		set { SetInt("invid", value); }
	}

	public bool isNew
	{
		get { return GetBool("new"); }
		set { SetBool("new", value); }
	}

	public bool isImportant
	{
		get { return GetBool("important"); }
		set { SetBool("important", value); }
	}

	public bool isStoreStock
	{
		get { return GetBool("storestock"); }
		set { SetBool("storestock", value); }
	}

	public int timestamp
	{
		get { return GetInt("timestamp", TIMESTAMP_INVALID); }
		set { SetInt("timestamp", value); }
	}

	public string StrDescription()
	{
		return GetString("description");
	}

	/// <summary>
	/// Null both when there are no enchantments and when formatting them writes nothing, so callers
	/// need only one check.
	/// </summary>
	public string StrEnchantments()
	{
		if (enchantments == null)
		{
			return null;
		}
		StringBuilder stringBuilder = new StringBuilder();
		enchantments.Format(stringBuilder, 1);
		return (stringBuilder.Length > 0) ? stringBuilder.ToString() : null;
	}

	public string StrBlueText()
	{
		string strBlueText = null;
		if (enchantments != null)
		{
			strBlueText = enchantments.StrBlueText();
		}
		// Blue text from the enchantments wins; the item's own "bluetext" is used only when that
		// is null.
		return strBlueText ?? GetString("bluetext");
	}

	public string StrFullDescription()
	{
		return StrFullDescriptionInternal(DescFlags.Name);
	}

	public string StrFullDescriptionNoName()
	{
		return StrFullDescriptionInternal(DescFlags.None);
	}

	public string StrFullDescriptionStore()
	{
		return StrFullDescriptionInternal(DescFlags.DescriptionLast);
	}

	public string StrFullDescriptionStoreNoSellValue()
	{
		return StrFullDescriptionInternal(DescFlags.DescriptionLast | DescFlags.NoSellValue);
	}

	/// <summary>
	/// Sections go in a fixed order: bold name, description (unless DescriptionLast), slot text,
	/// enchantments, blue text, damage, sell value, then the description when DescriptionLast is
	/// set.
	/// </summary>
	private string StrFullDescriptionInternal(DescFlags desc)
	{
		var stringBuilder = new StringBuilder();
		if (desc.F(DescFlags.Name))
		{
			stringBuilder.Append("<b>");
			stringBuilder.Append(GetString("name"));
			stringBuilder.Append("</b>");
		}

		string strDescription = StrDescription();
		if (!desc.F(DescFlags.DescriptionLast) && strDescription != null)
		{
			// Each section adds a blank-line separator only when something was already written, so
			// the text never begins with one.
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append(strDescription);
		}

		string strSlotDescription = MSlotDescription.StrDescribeSlot(slot);
		if (!string.IsNullOrEmpty(strSlotDescription))
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append(strSlotDescription);
		}

		string strEnchantments = StrEnchantments();
		if (strEnchantments != null)
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append("<b><color=blue>");
			stringBuilder.Append(strEnchantments);
			stringBuilder.Append("</color></b>");
		}

		string strBlueText = StrBlueText();
		if (strBlueText != null)
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append("<b><color=blue>");
			stringBuilder.Append(strBlueText);
			stringBuilder.Append("</color></b>");
		}

		int damageLow = GetInt("damagelow", int.MinValue);
		int damageHigh = GetInt("damagehigh", int.MinValue);
		// Damage shows only when both bounds are stored; low 3 and high 5 give "<b>Damage:
		// 3-5</b>".
		if (damageLow != int.MinValue && damageHigh != int.MinValue)
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append("<b>");
			stringBuilder.Append("Damage: ");
			stringBuilder.Append(damageLow);
			stringBuilder.Append('-');
			stringBuilder.Append(damageHigh);
			stringBuilder.Append("</b>");
		}

		// Sell value is hidden by the NoSellValue flag, before the player has finished the
		// tutorial, and when it is zero or less.
		if (!desc.F(DescFlags.NoSellValue) && MPlayer.instance.finishedTutorial)
		{
			int nSellValue = GetInt("sellvalue");
			if (nSellValue > 0)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append("\n\n");
				}
				stringBuilder.Append("<b>");
				stringBuilder.Append("Sell Value: ");
				stringBuilder.Append(nSellValue);
				stringBuilder.Append(" Meat");
				stringBuilder.Append("</b>");
			}
		}

		if (desc.F(DescFlags.DescriptionLast) && strDescription != null)
		{
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append("\n\n");
			}
			stringBuilder.Append(strDescription);
		}

		// Madlib expansion runs once over the assembled text, so tokens in any section, including
		// the description, are expanded.
		return MCommand.MadlibString(stringBuilder.ToString());
	}

	/// <summary>
	/// Enchantments are nested under "enchantments", the key the JSON constructor looks for.
	/// </summary>
	public JSONObject Serialize()
	{
		JSONObject jsItem = data.Serialize();
		if (enchantments != null)
		{
			JSONObject jsEnchantments = enchantments.data.Serialize();
			jsItem.AddField("enchantments", jsEnchantments);
		}
		return jsItem;
	}

	/// <summary>
	/// A record with "parent" is a stack of a catalog item, which must already be loaded in
	/// ModelManager or null is returned; any other record must carry its own "id" and full data.
	/// </summary>
	public static MItem Deserialize(JSONObject jsItem)
	{
		if (jsItem.HasField("parent"))
		{
			string pid = jsItem.GetField("parent").str;
			MItem parent = ModelManager.GetItem(pid);
			if (parent == null)
			{
				return null;
			}

			var clone = parent.Clone();

			int qty = 1;
			if (jsItem.HasField("qty"))
			{
				string strQty = jsItem.GetField("qty").str;
				// int.Parse throws when the stored quantity is not a whole number.
				qty = int.Parse(strQty);
			}
			clone.SetInt("qty", qty);

			if (jsItem.HasField("new"))
			{
				string strIsNew = jsItem.GetField("new").str;
				// Only "0" and "false" in any case read as not new; since only true is written, a
				// false value keeps whatever the catalog item had.
				bool fIsNew = (strIsNew != "0" && !System.String.Equals(strIsNew, "false", System.StringComparison.CurrentCultureIgnoreCase));
				if (fIsNew)
				{
					clone.isNew = true;
				}
			}

			return clone;
		}
		else
		{
			string strId = jsItem.GetField("id").str;
			MItem item = new MItem(strId, jsItem);
			return item;
		}
	}

	/// <summary>
	/// Both counters start at 1, so the first issued id and timestamp differ from INVID_INVALID and
	/// TIMESTAMP_INVALID until a setter changes them.
	/// </summary>
	private static int s_invidNext = 1;
	private static int s_timestampNext = 1;
}

internal static class DescMethods
{
	/// <summary>
	/// With None as the argument this is always true, since the masked value then equals zero.
	/// </summary>
	public static bool F(this MItem.DescFlags desc, MItem.DescFlags descOther)
	{
		return (desc & descOther) == descOther;
	}
}
