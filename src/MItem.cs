/*
 * MItem is an item model whose fields live in the MData string dictionary, with an optional
 * MStatAdjustments holding enchantments that ResolveSubData routes "enchantments." keys to. Two
 * static counters hand out increasing inventory ids and timestamps, and SetNextInvid and
 * SetNextTimestamp set where they continue from. The description methods assemble rich-text
 * sections separated by blank lines and pass the result through MCommand.MadlibString. Items are
 * saved either whole (Serialize, with Deserialize also accepting a "parent" reference cloned from
 * ModelManager) or relative to a base item (SerializeStripped and DeserializeStripped, which
 * refills missing fields from the ModelManager item of the same id).
 */
using System.Collections.Generic;

public class MItem : MData {
    /// <summary>
    /// The invid property returns this value when the "invid" field is missing; s_invidNext starts
    /// at 1, so invidNew does not produce it unless SetNextInvid moves the counter to 0 or below.
    /// </summary>
    public const int INVID_INVALID		= 0;
    /// <summary>
    /// The timestamp property returns this value when the "timestamp" field is missing.
    /// </summary>
    public const int TIMESTAMP_INVALID	= -1;

    private static int s_invidNext = 1;
    private static int s_timestampNext = 1;

    public MStatAdjustments enchantments { get; private set; }

    /// <summary>
    /// Replaces the counter outright with no check against ids already in use; for example,
    /// SetNextInvid(40) makes the next two reads of invidNew return 40 and 41.
    /// </summary>
    public static void SetNextInvid(int invidNext) {
        s_invidNext = invidNext;
    }

    /// <summary>
    /// Each read returns the current counter and advances it, so reading this property twice gives
    /// two different ids.
    /// </summary>
    public static int invidNew {
        get {
            int invid = s_invidNext;
            ++s_invidNext;
            return invid;
        }
    }

    public static void SetNextTimestamp(int timestampNext) {
        s_timestampNext = timestampNext;
    }

    public static int timestampNew {
        get {
            int timestamp = s_timestampNext;
            ++s_timestampNext;
            return timestamp;
        }
    }

    /*
     * Returns the index of the first non-markup, non-quote character in str
     */
    private static int IchSkipNonDisplayed(string str) {
        // Returns the index of the first character that is neither a quote nor inside a <...> tag.
        // For example, "<b>Sword</b>" hits '<' at 0, the inner loop stops on '>' at 2, that index
        // is rejected, and the outer loop returns 3 ('S'); "\"Axe\"" returns 1.
        for (int ich = 0; ich < str.Length; ++ich) {
            // Skip HTML tags and quotes
            if (str[ich] == '"') {
                continue;
            }
            
            if (str[ich] == '<') {
                for (++ich; ich < str.Length; ++ich) {
                    if (str[ich] == '>') {
                        break;
                    }
                }
            }
            
            // The '>' test rejects the closing bracket the inner loop stopped on, and a stray '>'
            // outside a tag is skipped the same way.
            if (ich < str.Length && str[ich] != '>') {
                return ich;
            }
        }
        
        // Reached for a string that is all quotes and tags, or that has an unclosed '<'; returning
        // 0 makes the caller compare the whole string.
        return 0;
    }

    /// <summary>
    /// Sort comparer for display strings: null or empty strings sort after all others, and two of
    /// them compare equal.
    /// </summary>
    public static int NCmpAlphaSort(string str0, string str1) {
        bool fError0 = string.IsNullOrEmpty(str0);
        bool fError1 = string.IsNullOrEmpty(str1);
        
        if (fError0 && fError1) {
            return 0;
        }
        
        if (fError0) {
            return 1;
        }
        
        if (fError1) {
            return -1;
        }

        // Only leading markup and quotes are skipped, so trailing tags still take part. For
        // example, "<b>Sword</b>" against "axe" compares "Sword</b>" with "axe" ignoring case, so
        // "axe" sorts first.
        int ich0 = IchSkipNonDisplayed(str0);
        int ich1 = IchSkipNonDisplayed(str1);
        // The length covers the longer remainder; the comparison stops at whichever string runs out
        // first.
        return string.Compare(
            str0,
            ich0,
            str1,
            ich1,
            System.Math.Max(str0.Length - ich0, str1.Length - ich1),
            System.StringComparison.OrdinalIgnoreCase
        );
    }
    
    /// <summary>
    /// All JSON fields go into the data dictionary through ToDictionary; an "enchantments" field
    /// that is a JSON object also becomes an MStatAdjustments with the id "enchantments", and one
    /// of any other type is not turned into enchantments.
    /// </summary>
    public MItem(string id, JSONObject js) : base(MData.Category.ITEM, id, js.ToDictionary()) {
        foreach (string strKey in js.keys) {
            switch (strKey) {
            case "enchantments":
                JSONObject jsEnchantments = js.GetField(strKey);
                if (jsEnchantments.IsObject) {
                    enchantments = new MStatAdjustments(strKey, jsEnchantments.ToDictionary());
                }

                break;
            }
        }
    }

    /// <summary>
    /// Used by Clone to wrap an already copied dictionary without going through JSON.
    /// </summary>
    private MItem(string id, Dictionary<string, string> data) : base(MData.Category.ITEM, id, data) {
    }

    /// <summary>
    /// A key such as "enchantments.strength" returns the enchantments with strKeyOut "strength";
    /// every other key stays on the item unchanged. The enchantments object is created here on
    /// demand, so even a lookup leaves a non-null, empty enchantments behind.
    /// </summary>
    public override MData ResolveSubData(string strKey, out string strKeyOut) {
        if (strKey.StartsWith("enchantments.")) {
            if (enchantments == null) {
                enchantments = new MStatAdjustments();
            }

            strKeyOut = strKey.Substring("enchantments.".Length);
            return enchantments;
        }

        strKeyOut = strKey;
        return this;
    }

    /// <summary>
    /// Builds a new item with the same id from data.Clone() and, when present,
    /// enchantments.Clone(); an item with no enchantments gives a clone with none.
    /// </summary>
    public MItem Clone() {
        MItem item = new MItem(id, this.data.Clone());
        if (enchantments != null) {
            item.enchantments = enchantments.Clone();
        }
        
        return item;
    }

    /// <summary>
    /// Flags combine with '|'; DescMethods.F tests that every bit of its argument is set.
    /// </summary>
    [System.Flags]
    public enum DescFlags {
        None		= 0,

        Name        = ( 1 << 0 ),
        DescriptionLast = ( 1 << 1 ), // If not set, the description is the 3rd line of the description block
        NoSellValue = ( 1 << 2 ),
    }

    public string cat		{ get { return GetString("category", null, false); } }	
    public string slot		{ get { return GetString("slot", null, false); } }
    public bool isStackable { get { return GetBool("stackable", false, false); } }
    public int sellValue	{ get { return GetInt("sellvalue", 0, false); } }
    /// <summary>
    /// int.MinValue marks a missing "buyvalue". Without one the price is ten times sellValue, so a
    /// sellvalue of 7 gives 70; setting the property stores the value, so the default stops
    /// applying.
    /// </summary>
    public int buyValue		{ 
        get {
            int value = GetInt("buyvalue", int.MinValue, false);
            if (value == int.MinValue) {
                return sellValue * 10; // Default: 10x the sell value
            }
            else {
                return value;
            }
        }
        set {
            SetInt("buyvalue", value);
        }
    }
    
    // Persistent variables; these get serialized
    public int quantity		{ get { return GetInt("qty", 1, false); } set { SetInt("qty", value); } }
    /// <summary>
    /// invid and timestamp fall back to INVID_INVALID and TIMESTAMP_INVALID until they are
    /// assigned, and quantity falls back to 1.
    /// </summary>
    public int invid		{ get { return GetInt("invid", MItem.INVID_INVALID, false); } set { SetInt("invid", value); } }
    public bool isNew		{ get { return GetBool("new", false, false); } set { SetBool("new", value); } }
    public bool isImportant	{ get { return GetBool("important", false, false); } set { SetBool("important", value); } }
    public bool isStoreStock{ get { return GetBool("storestock", false, false); } set { SetBool("storestock", value); } }
    public int timestamp	{ get { return GetInt("timestamp", MItem.TIMESTAMP_INVALID, false); } set { SetInt("timestamp", value); } }

    public string StrDescription() {
        return GetString("description", null, false);
    }
    
    /// <summary>
    /// Returns null, not an empty string, both when there are no enchantments and when they format
    /// to nothing, so callers only need a null test.
    /// </summary>
    public string StrEnchantments() {
        if (enchantments == null) {
            return null;
        }

        var builder = new System.Text.StringBuilder();
        enchantments.Format(builder);
        if (builder.Length == 0) {
            return null;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Blue text from the enchantments takes priority; the item's own "bluetext" field is used only
    /// when that gives null, not when it gives an empty string.
    /// </summary>
    public string StrBlueText() {
        string str = null;
        if (enchantments != null) {
            str = enchantments.StrBlueText();
        }

        if (str == null) {
            str = GetString("bluetext", null, false);
        }

        return str;
    }
    
    public string StrFullDescription() {
        return StrFullDescriptionInternal(MItem.DescFlags.Name);
    }

    public string StrFullDescriptionNoName() {
        return StrFullDescriptionInternal(MItem.DescFlags.None);
    }

    /// <summary>
    /// The store layouts move the description to the end, after damage and sell value.
    /// </summary>
    public string StrFullDescriptionStore() {
        return StrFullDescriptionInternal(MItem.DescFlags.DescriptionLast);
    }
    
    public string StrFullDescriptionStoreNoSellValue() {
        return StrFullDescriptionInternal(MItem.DescFlags.DescriptionLast | MItem.DescFlags.NoSellValue);
    }

    /// <summary>
    /// Sections follow a fixed order: name, description (unless DescriptionLast), slot description,
    /// enchantments, blue text, damage, sell value, then description (with DescriptionLast). Each
    /// section is preceded by "\n\n" only if the builder already holds text. For example, with Name
    /// set, name "Club", description "Heavy." and damage 2 to 5, the result is
    /// "&lt;b&gt;Club&lt;/b&gt;\n\nHeavy.\n\n&lt;b&gt;Damage: 2-5&lt;/b&gt;", plus a sell value
    /// line once the tutorial is finished.
    /// </summary>
    private string StrFullDescriptionInternal(MItem.DescFlags desc) {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        if (desc.F(DescFlags.Name)) {
            builder.Append("<b>");
            // A missing name appends nothing between the tags, but the tags still make the builder
            // non-empty, so the next section still gets its blank-line separator.
            builder.Append(GetString("name", null, false));
            builder.Append("</b>");
        }

        string strDescription = StrDescription();

        // A null description means none; an empty one still adds a separator when earlier text
        // exists.
        if (!desc.F(DescFlags.DescriptionLast) && strDescription != null) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            builder.Append(strDescription);
        }

        // The slot description comes from MSlotDescription, and a null or empty result adds no
        // section.
        string strSlotDescription = MSlotDescription.StrDescribeSlot(slot);
        if (!string.IsNullOrEmpty(strSlotDescription)) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            builder.Append(strSlotDescription);
        }

        string strEnchantments = this.StrEnchantments();
        if (strEnchantments != null) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            
            builder.Append("<b><color=blue>");
            
            builder.Append(strEnchantments);
            
            builder.Append("</color></b>");
        }

        string strBlueText = this.StrBlueText();
        if (strBlueText != null) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            
            builder.Append("<b><color=blue>");
            
            builder.Append(strBlueText);
            
            builder.Append("</color></b>");
        }
        
        // int.MinValue marks a missing field, so the damage line appears only when both
        // "damagelow" and "damagehigh" are present.
        int damageLow = GetInt("damagelow", int.MinValue, false);
        int damageHigh = GetInt("damagehigh", int.MinValue, false);
        if (damageLow != int.MinValue && damageHigh != int.MinValue) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            builder.Append("<b>");
            builder.Append("Damage: ");
            builder.Append(damageLow);
            builder.Append("-");
            builder.Append(damageHigh);
            builder.Append("</b>");
        }

        // The sell value is hidden when NoSellValue is set, while the player has not finished the
        // tutorial, or when the value is zero or negative.
        if (!desc.F(DescFlags.NoSellValue) && MPlayer.instance.finishedTutorial) {
            int sellvalue = GetInt("sellvalue", 0, false);
            if (sellvalue > 0) {
                if (builder.Length > 0) {
                    builder.Append("\n\n");
                }
                builder.Append("<b>");
                builder.Append("Sell Value: ");
                builder.Append(sellvalue);
                builder.Append(" Meat");
                builder.Append("</b>");
            }
        }


        if (desc.F(DescFlags.DescriptionLast) && strDescription != null) {
            if (builder.Length > 0) {
                builder.Append("\n\n");
            }
            builder.Append(strDescription);
        }

        // Madlib substitution runs once, on the fully assembled text.
        return MCommand.MadlibString(builder.ToString());
    }

    /// <summary>
    /// Writes the whole data dictionary and, when present, the enchantments data under
    /// "enchantments".
    /// </summary>
    public JSONObject Serialize() {
        JSONObject js = base.data.Serialize();
        if (enchantments != null) {
            JSONObject jsEnchantments = enchantments.data.Serialize();
            js.AddField("enchantments", jsEnchantments);
        }

        return js;
    }

    /// <summary>
    /// Writes whatever data.SerializeStripped yields against itemBase's data and always adds "id",
    /// which DeserializeStripped needs in order to find the base again. Enchantments are written
    /// whole when the base has none and stripped otherwise, and they are kept only if the result is
    /// a JSON object.
    /// </summary>
    public JSONObject SerializeStripped(MItem itemBase) {
        JSONObject js = this.data.SerializeStripped(itemBase.data);
        js.AddField("id", id);

        if (enchantments != null) {
            JSONObject jsEnchantments;
            if (itemBase.enchantments == null) {
                jsEnchantments = enchantments.data.Serialize();
            }
            else {
                jsEnchantments = enchantments.data.SerializeStripped(itemBase.enchantments.data);
            }
            
            if (jsEnchantments.type == JSONObject.Type.OBJECT) {
                js.AddField("enchantments", jsEnchantments);
            }
        }
        
        return js;
    }

    /// <summary>
    /// With a "parent" field, the item is a clone of that ModelManager item with only qty and new
    /// applied, and any other fields in jsItem are not used; an unknown parent gives null. Without
    /// it, every field is parsed through the JSON constructor.
    /// </summary>
    public static MItem Deserialize(JSONObject jsItem) {
        if (jsItem.HasField("parent")) {
            MItem itemParent = ModelManager.GetItem(jsItem.GetField("parent").str);
            if (itemParent == null) {
                return null;
            }
            
            itemParent = itemParent.Clone();
            int cItem = 1;
            if (jsItem.HasField("qty")) {
                // int.Parse throws on a non-numeric "qty"; when the field is missing, qty is still
                // written as 1, overriding the parent's own value.
                cItem = int.Parse(jsItem.GetField("qty").str);
            }
            itemParent.SetInt("qty", cItem);
            if (jsItem.HasField("new")) {
                string str = jsItem.GetField("new").str;
                // Only "0" or "false" in any case mean not new; any other text, including an empty
                // one, marks the item new. A false value never clears isNew on the clone.
                bool fIsNew = !(str == "0" || string.Equals(str, "false", System.StringComparison.OrdinalIgnoreCase));
                if (fIsNew) {
                    itemParent.isNew = true;
                }
            }

            return itemParent;
        }

        MItem item = new MItem(jsItem.GetField("id").str, jsItem);
        return item;
    }

    /// <summary>
    /// The stored fields are parsed first and then any key missing from them is copied from the
    /// ModelManager item with the same id, so stored values win. If no base item exists, the item
    /// keeps only its stored fields.
    /// </summary>
    public static MItem DeserializeStripped(JSONObject jsItem) {
        string strItemID = jsItem.GetField("id").str;
        MItem item = new MItem(strItemID, jsItem);
        MItem itemBase = ModelManager.GetItem(strItemID);

        if (itemBase == null) {
            return item;
        }

        // Fill in the missing fields
        foreach ( KeyValuePair<string, string> pair in itemBase.data ) {
            if (!item.data.ContainsKey(pair.Key)) {
                item.data[pair.Key] = pair.Value;
            }
        }
        
        // Do something similiar for enchantments
        if (itemBase.enchantments != null) {
            if (item.enchantments == null) {
                // Copy the whole thing
                item.enchantments = new MStatAdjustments(itemBase.enchantments.id, itemBase.enchantments.data.Clone());
            }
            else {
                // Per-key merge: the item's own enchantment values win over the base's.
                foreach (KeyValuePair<string, string> pair in itemBase.enchantments.data) {
                    if (!item.enchantments.data.ContainsKey(pair.Key)) {
                        item.enchantments.data[pair.Key] = pair.Value;
                    }
                }
            }
        }
        
        return item;
    }
}

/// <summary>
/// F is true only when every bit of descOther is set in desc, so F(DescFlags.None) is always true,
/// because (x &amp; 0) == 0.
/// </summary>
internal static class DescMethods {
    public static bool F( this MItem.DescFlags desc, MItem.DescFlags descOther ) {
        return ( desc & descOther ) == descOther;
    }
}
