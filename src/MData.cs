using System;
using System.Collections.Generic;
using System.Text;

public class MData
{
    public const string NOID = "_";
    public const string NONAME = "noname";
    public const string BAD_KEY = "__badkey";
    public const string BADSTR = "__BADSTR__";

    public enum Category
    {
        INVALID,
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
    };

    public string id;
    public Category category;
    public Dictionary<string, string> data;
    public string name
    {
        // Falls back to "noname" when the record has no name key.
        get { return GetString("name", NONAME, false); }
    }

    public bool removeZeroes = true;

    public MData(Category c, string i)
    {
        category = c;
        id = i;
        data = new Dictionary<string, string>();
        data["id"] = id;
    }


    public MData(Category c, string i, Dictionary<string, string> d)
    {
        category = c;
        data = d;
        id = i;
        // An "id" already in the dictionary wins over the given id, so the id field and data["id"]
        // can differ. The dictionary is used as given, not copied.
        if (!data.ContainsKey("id"))
        {
            data["id"] = id;
        }
    }

    public virtual void Clear()
    {
        data.Clear();
    }

    //  MData : A method to return the def as a human-readable string.

    public override string ToString()
    {
        return category.ToString() + "(" + id + "," + name + ")";
    }

    public virtual string Dump()
    {
        string s = ToString();
        foreach (KeyValuePair<string, string> kvp in data)
        {
            s += "\n" + kvp.Key + ": " + kvp.Value;
        }
        return s;
    }

    public virtual MData ResolveSubData(string strKey, out string strKeyOut)
    {
        strKeyOut = strKey;
        return this;
    }

    //
    //  K E Y   H E L P E R S
    //
    //      Just like the def can prefetch important keys, it can also
    //      tell whether those keys even exist.
    //

    public List<string> GetDataKeys()
    {
        List<string> v = new List<string>();
        // Keys with no ASCII letter or digit, such as "_" or "--", are treated as not genuine and
        // skipped.
        System.Text.RegularExpressions.Regex alnum = new System.Text.RegularExpressions.Regex("[A-Za-z0-9]");
        foreach (var k in data.Keys)
        {
            // remove "non-genuine" keys
            if (k == "id") continue;
            if (k == "name") continue;
            if (!alnum.IsMatch(k)) continue;

            // everything else goes into the result.
            v.Add(k);
        }
        return v;
    }

    public virtual bool HasKey(string key)
    {
        return data.ContainsKey(key);
    }

    public void RemoveKey(string key)
    {
        if (data.ContainsKey(key))
        {
            data.Remove(key);
        }
    }

    public void RemoveKeysWithPrefix(string strPrefix)
    {
        List<string> rgKeysRemove = null;

        // Matches are collected first because removing from a Dictionary while enumerating it
        // throws InvalidOperationException.
        foreach (var kv in data)
        {
            if (kv.Key.StartsWith(strPrefix))
            {
                if (null == rgKeysRemove)
                    rgKeysRemove = new List<string>();
                rgKeysRemove.Add(kv.Key);
            }
        }

        if (null == rgKeysRemove)
            return;

        foreach (var key in rgKeysRemove)
        {
            RemoveKey(key);
        }

    }

    //
    //  G E T T E R S
    //
    //      If the key doesn't exist, calls to these getters
    //      fill in reasonable but no-op default values.
    //
    //      There's a variation of the getters that return a
    //      default value without a warning.  This is critical
    //      for list getters.
    //

    public string GetAndRemoveString(string key, string def = null)
    {
        string val;
        // A missing key returns def and leaves the data unchanged.
        if (data.TryGetValue(key, out val))
        {
            data.Remove(key);
            return val;
        }
        return def;
    }

    /// <summary>
    /// warnIfNotFound has no effect here; a missing key silently yields defval.
    /// </summary>
    public virtual string GetString(string key, string defval = "", bool warnIfNotFound = true)
    {
        string val = defval;
        if (data.ContainsKey(key))
        {
            val = data[key];
        }

        return val;
    }

    //
    //  S E T T E R S
    //
    //      All data types are internally string, so this results in
    //      blind replacement of the existing value for any existing
    //      key.  Also, zeroes might result in the key being removed
    //      instead of actually being assigned a zero value.
    //

    public virtual void SetString(string key, string nv)
    {
        data[key] = nv;
    }

    //
    //  S P E C I A L    T Y P E S
    //
    //      Some types are funky enough to get their own handling.
    //

    public virtual int GetInt(string key, int defval = 0, bool warnIfNotFound = true)
    {
        // A missing, empty or non-numeric value gives defval. Callers that must tell "absent"
        // apart from 0 pass int.MinValue.
        string val = GetString(key, null, warnIfNotFound);
        if (string.IsNullOrEmpty(val))
            return defval;

        int res;
        if (int.TryParse(val, out res))
            return res;
        return defval;
    }

    public int GetMadlibbedInt(string strKey, int defval = int.MinValue, bool warnIfNotFound = true)
    {
        string val = GetString(strKey, null, warnIfNotFound);
        if (string.IsNullOrEmpty(val))
            return defval;

        // Madlibs are resolved before parsing, so a value only needs to expand to digits; one that
        // expands to empty gives defval.
        string sMadlibbed = MCommand.MadlibString(val);
        if (string.IsNullOrEmpty(sMadlibbed))
            return defval;

        int res;
        if (int.TryParse(sMadlibbed, out res))
            return res;
        return defval;

    }

    public void SetInt(string key, int nv)
    {
        // With removeZeroes on, storing 0 deletes the key, so a later GetInt(key) returns its
        // default (0 unless given).
        if (nv == 0 && this.removeZeroes)
        {
            data.Remove(key);
        }
        else
        {
            data[key] = Convert.ToString(nv);
        }
    }

    public void AddToInt(string key, int nv)
    {
        // A missing or unparsable value counts as 0, so adding 3 to an absent key stores "3".
        // Adding -2 to 2 removes the key.
        int cur = GetInt(key, 0, false);
        SetInt(key, cur + nv);
    }

    public bool GetBool(string key, bool defval = false, bool warnIfNotFound = true)
    {
        // Any nonzero integer is true; a non-numeric value falls back to defval.
        var val = GetInt(key, defval ? 1 : 0, warnIfNotFound);
        return (val != 0);
    }


    public void SetBool(string key, bool val)
    {
        // false is stored as 0, which removes the key while removeZeroes is on.
        SetInt(key, val ? 1 : 0);
    }

    //
    //  Get a Float from the def with the given key.  
    //
    public float GetFloat(string key, float defval = int.MinValue, bool warnIfNotFound = true)
    {
        string val = GetString(key, "", warnIfNotFound);
        if (string.IsNullOrEmpty(val))
        {
            return defval;
        }

        float res;
        if (float.TryParse(val, out res))
        {
            return res;
        }
        return defval;
    }

    //
    //  Stores the given value in the def under the given key.  
    //
    public void SetFloat(string key, float nv)
    {
        // Unlike SetInt, a zero float is stored rather than removing the key.
        data[key] = Convert.ToString(nv);
    }

    //
    //  Count up the number of keys with a given prefix.
    //  This is a helper function for boolkeys.
    //

    public int CstrCountFlags(string strKeyPrefix)
    {
        //  the empty string case is special, because too easy to call EndsWith())
        if (String.IsNullOrEmpty(strKeyPrefix))
            return data.Count;

        // Every key is tested, including "id" and "name".
        int cFlags = 0;
        foreach (var o in data.Keys)
        {
            if (o.StartsWith(strKeyPrefix))
                ++cFlags;
        }

        return cFlags;
    }

    //
    //  List type getters and setters treat the actual underlying string value as
    //  a comma-delimited list.
    //
    //  Commas are allowed in strings inside of a list by reserving an escaping character;
    //  use \, to represent a comma in a list item.
    //
    //  Items are trimmed, and empty items are dropped when reading a list.
    //

    public List<string> GetArray(string key)
    {
        // A missing key reads as an empty list, because empty items are dropped.
        return SplitArray(GetString(key, "", false), true);
    }

    public void SetArray(string key, List<string> items)
    {
        SetString(key, JoinArray(items));
    }

    //
    //  Helper if we ever really want to add a new item.

    public void AddToArray(string key, string v)
    {
        v = TrimMore(v);
        // The new item is trimmed and whitespace-unescaped before it is added; commas in it are
        // escaped when the list is joined.
        var a = HasKey(key) ? GetArray(key) : new List<string>();
        a.Add(v);
        SetArray(key, a);
    }

    //
    //  Overlays the given def over the receiver, with one catch - we do not overwrite any keys that are defined.
    //  This is used in the live def construction code where we want to break the cache an load up with new values,
    //  but do not want to overwrite the values having to do with the player state.
    //

    public void CopyNoOverwrite(MData dataIn)
    {
        foreach (KeyValuePair<string, string> kvp in dataIn.data)
        {
            string str;
            // A key counts as already defined only if it is present with a non-empty value, so
            // empty values get filled in.
            if (!data.TryGetValue(kvp.Key, out str) || String.IsNullOrEmpty(str))
            {
                data[kvp.Key] = kvp.Value;
            }
        }
    }

    //
    //  Some raw handlers for list types.  SplitArray lets you specify the separator in special cases where which
    //  char is reserved shifts.
    //

    public static readonly char[] COMMA_DELIMITER = { ',' };

    public static List<string> SplitArray(string ins, bool fRemoveEmpty = false)
    {
        List<string> a = new List<string>();

        // Escaped commas are swapped for a placeholder so Split does not break on them. Data
        // "a\,b, c" reads as "a,b" and "c". Literal placeholder text in the input also comes back
        // as a comma.
        ins = ins.Replace("\\,", "__FAKE_COMMA__");
        var rg = ins.Split(COMMA_DELIMITER);
        foreach (var sv1 in rg)
        {
            // TrimMore also turns \n and \t escapes into real characters and drops \r before
            // trimming.
            string sv = TrimMore(sv1);
            // With fRemoveEmpty false, empty items are kept, so an empty string yields one empty
            // item, not an empty list.
            if (!fRemoveEmpty || !String.IsNullOrEmpty(sv))
            {
                sv = sv.Replace("__FAKE_COMMA__", ",");
                sv = UnescapeComma(sv);
                a.Add(sv);
            }
        }
        return a;
    }

    /// <summary>
    /// An empty list joins to "", which GetArray reads back as an empty list. Each item is
    /// comma-escaped so it round-trips through SplitArray.
    /// </summary>
    public static string JoinArray(List<string> a)
    {
        string outs = "";

        string del = "";
        foreach (string s in a)
        {
            outs += (del + EscapeComma(s));
            del = ",";
        }
        return outs;
    }

    //
    //  Attempts to convert any comma we want to embed in our list items into the right escape.
    //  

    public static string EscapeComma(string s)
    {
        return s.Replace(",", "\\,");
    }

    public static string UnescapeComma(string s)
    {
        return s.Replace("\\,", ",");
    }

    public static string EscapeQuote(string s)
    {
        return s.Replace("\"", "\\\"");
    }

    public static string UnescapeQuote(string s)
    {
        return s.Replace("\\\"", "\"");
    }

    public static string UnescapeWhitespace(string s)
    {
        // Double-backslash forms are replaced before single ones, so "\\n" becomes a newline
        // rather than a stray backslash plus newline. Carriage-return escapes are removed
        // outright.
        return s.Replace("\\\\r", "").Replace("\\r", "").Replace("\\\\n", "\n").Replace("\\n", "\n").Replace("\\\\t", "\t").Replace("\\t", "\t");
    }


    public static string TrimMore(string s)
    {
        // s must not be null; Replace on a null reference throws.
        return UnescapeWhitespace(s).Trim();
    }
}

//===================================================================================================================
//  class MStatAdjustments
//
//  A class that represents a multiple operators to be applied across existing code definitions.
//
//  The <see cref="code"/>stat adjustments are applied in all kinds of odd MData objects.  You can find it hidden inside items,
//  abilities, effects, actors, and other odd places.  It is simply data that is stored away for later.
//
//  This class is the simple reader of that data interpreted by context.  
//===================================================================================================================

public class MStatAdjustments : MData
{
    public MStatAdjustments(string id, Dictionary<string, string> data) : base(Category.STAT_ADJUSTMENTS, id, data)
    {
    }

    /// <summary>
    /// A default-built instance always has the id "enchantments".
    /// </summary>
    public MStatAdjustments() : base(Category.STAT_ADJUSTMENTS, "enchantments")
    {
    }



    public MStatAdjustments Clone()
    {
        MStatAdjustments mstatadjust = new MStatAdjustments(id, ExtensionMethods.Clone(this.data));
        
        return mstatadjust;
    }


    //
    //  StrFormat.  O U T P U T
    //
    //  Given the accumulated state of an object, build a string that serializes it for
    //  output.
    //
    //  P A R A M E T E R S
    //  strb            us being completed
    //  nCOunt          support for items that are stacks.  multiply all magnitudes by this value
    //

    public void Format(StringBuilder strb, int nCount = 1)
    {
        bool fFirstEnchant = true;

        // "id", "name" and keys with no letter or digit never appear in the output.
        foreach (var strKey in GetDataKeys())
        { 
            //
            //  Does this enchantment have a description?  Some enchantments are not really visible to the player.  These
            //  are properties that an item has because it is a loot object, being able to absorb fire damage, or something
            //  for which we don't allow the player to see anymore.
            //

            string strDesc = EnchantmentsLookup.StrDescFromEnchantment(strKey);
            // A key with no description entry is shown by its raw name. An empty description hides
            // the entry entirely.
            if (strDesc == null)
            {
                strDesc = strKey;
            }
            else if (strDesc.Length == 0)
            {
                continue;
            }

            // The newline goes only between shown entries, so hidden ones leave no blank lines.
            if (!fFirstEnchant)
            {
                strb.Append('\n');
            }

            ///
            /// S T A R T I N G    M A P P I N G
            /// 
            strb.Append("<link=ench:");
            // Each entry is wrapped in a rich-text link tag carrying its enchantment key.
            strb.Append(strKey);
            strb.Append(">");

            //  extract the magnitude of the skill, and process validity
            int nEnchant;

            //
            //  Some enchantments are given to an item without magnitude operator.  These are properties
            //  like "resist all elements" that are flags that get interrogated instead of magnitudes that
            //  get used to change the result of computing health or mana.
            //

            int ich = strDesc.IndexOf('*');
            // Only the first '*' is replaced with the magnitude.
            if (ich >= 0)
            {
                int ichEnchant = ich + 1;
                bool fGreaterSign = false;
                bool fPlusSign = false;
                string sNumeric;

                // '>' and '+' markers directly before the '*' are consumed and left out of the
                // output. '+' asks for a plus sign; '>' shows a negative total as its absolute
                // value. With value 5 and nCount 2, "Fire resist +*%" becomes "Fire resist +10%".
                // With -5 it becomes "Fire resist -10%", and ">*% slower" with -20 becomes "20%
                // slower".
                while (ich > 0)
                {
                    char ch = strDesc[ich - 1];
                    if (ch == '>')
                    {
                        fGreaterSign = true;
                    }
                    else if (ch == '+')
                    {
                        fPlusSign = true;
                    }
                    else
                    {
                        break;
                    }
                    --ich;
                }

                // A value that is not an integer is inserted as written, without scaling by
                // nCount.
                sNumeric = GetString(strKey, null);
                if (int.TryParse(sNumeric, out nEnchant))
                {
                    int nTotalEnchant = nEnchant * nCount;
                    if (nTotalEnchant < 0)
                    {
                        if (fGreaterSign)
                        {
                            nTotalEnchant = -nTotalEnchant;
                        }
                        else
                        {
                            fPlusSign = false;
                        }
                    }
                    sNumeric = nTotalEnchant.ToString();
                }

                // The text before the markers is copied, and ich now points before any '>' or '+'.
                strb.Append(strDesc, 0, ich);
                if (fPlusSign)
                {
                    strb.Append('+');
                }
                strb.Append(sNumeric);
                strb.Append(strDesc, ichEnchant, strDesc.Length - ichEnchant);
            }
            else
            {
                strb.Append(strDesc);
            }
            strb.Append ("</link>");
            fFirstEnchant = false;
        }
    }

    public string StrBlueText()
    {
        return GetString("bluetext", null, false);
    }

}


public class EnchantmentsLookup
{
    //
    //  Descriptions may contain a '*' character, which marks where the magnitude should be placed.
    //

    static Dictionary<string, string> s_mpIdDesc = new Dictionary<string, string>();
    /// <summary>
    /// Loaded once and kept until Clear, regardless of model reloads.
    /// </summary>
    static bool s_fLoaded = false;

    public static string StrDescFromEnchantment(string strEnchantment)
    {
        if (!s_fLoaded)
            Load();
        string str;
        if (s_mpIdDesc.TryGetValue(strEnchantment, out str))
            return str;
        return null;
    }

    static void Load()
    {
        // The flag is set before reading, so a missing bucket is not retried on every lookup.
        s_fLoaded = true;
        MBucket bkt = ModelManager.GetBucket("enchantments");
        if (bkt == null)
            return;
        foreach (var line in bkt.lines)
        {
            int i = line.IndexOf(',');
            // Each line is split at its first comma, so descriptions may contain commas. A
            // duplicate id makes Add throw, which stops the load with the flag already set.
            if (i >= 0)
                s_mpIdDesc.Add(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
        }
    }

    public static void Clear()
    {
        s_mpIdDesc.Clear();
        s_fLoaded = false;
    }
}
