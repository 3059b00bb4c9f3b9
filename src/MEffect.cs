using System;
using System.Text;

//===================================================================================================================
//  class MEffect
//
//  Multiple operators to be applied across some coherent number of code definitions.
//
//  An "effect" is just a bundle of stat adjustments that get packaged up and applied via a foreach defined context.
//===================================================================================================================

public class MEffect : MData
{
     public MStatAdjustments code { get; private set; }

    //
    //  MEffect.  C O N S T R U C T O R
    //
    //  P A R A M E T E R S
    //  id          the unique id
    //  js          the underlying JSONObject
    //

    public MEffect(string id, JSONObject js) : base(Category.EFFECT, id, js.ToDictionary())
    {
        // code stays null unless "code" is a JSON object. In that case the enchantment, delta and
        // blue-text getters return null or 0.
        if (js.HasField("code"))
        {
            JSONObject jsCode = js.GetField("code");
            if (jsCode.IsObject)
                code = new MStatAdjustments(id + "[code]", jsCode.ToDictionary());
        }
    }

    //
    //  Keys starting with "enchantments." resolve into the stat adjustments sub-data, which is
    //  created on demand; the prefix is stripped from the returned key.
    //

    public override MData ResolveSubData(string strKey, out string strKeyOut)
    {
        // 13 is the length of "enchantments.", so "enchantments.str" resolves to key "str" on
        // code.
        if (strKey.StartsWith("enchantments."))
        {
            if (code == null)
            {
                // The lazily made adjustments get the id "enchantments", not one derived from this
                // effect's id.
                code = new MStatAdjustments(); // lazy initialize...
            }

            strKeyOut = strKey.Substring(13);
            return code;
        }

        strKeyOut = strKey;
        return this;
    }

    //
    //  This gets the delta in terms of multipliers.
    //

    public int GetDelta(string strKey)
    {
        // A missing code object or key gives 0, not int.MinValue.
        return code == null ? 0 : code.GetMadlibbedInt(strKey, 0, false);
    }

    public string StrDescription()
    {
        return GetString("description", "", true);
    }

    public string StrEnchantments(int nCount = 1)
    {
        if (code == null)
            return null;

        StringBuilder strb = new StringBuilder();
        code.Format(strb, nCount);
        // Returns null when every entry is hidden, so no empty enchantment section is added.
        if (strb.Length == 0)
            return null;

        return strb.ToString();
    }

    public string StrBlueText()
    {
        if (code == null)
            return null;
        return code.StrBlueText();
    }

    public string StrFullDescription(int count)
    {
        return StrFullDescriptionInternal(count, true);
    }
    public string StrFullDescriptionNoName(int count)
    {
        return StrFullDescriptionInternal(count, false);
    }

    private string StrFullDescriptionInternal(int count, bool fName)
    {
        StringBuilder strb = new StringBuilder();
        if(fName){
            strb.Append("<b>");
            strb.Append(this.name);
            strb.Append("</b>");
        }
        string str = StrDescription();
        if (str != null)
        {
            // Separators go only between sections, never before the first.
            if (strb.Length > 0)
            {
                strb.Append("\n\n");
            }
            strb.Append(str);
        }
        str = StrEnchantments(count);
        if (str != null)
        {
            if (strb.Length > 0)
            {
                strb.Append("\n\n");
            }
            strb.Append("<b><color=blue>");
            strb.Append(str);
            strb.Append("</color></b>");
        }
        str = StrBlueText();
        if (str != null)
        {
            if (strb.Length > 0)
            {
                strb.Append("\n\n");
            }
            strb.Append("<b><color=blue>");
            strb.Append(str);
            strb.Append("</color></b>");
        }
        // Madlibs are resolved over the whole assembled text, including the name and enchantment
        // lines.
        return MCommand.MadlibString(strb.ToString());
    }

}
