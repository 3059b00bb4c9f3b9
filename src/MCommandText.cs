using System.Collections.Generic;

public class MCommandText
{
    const string BUCKET = "commandtext";
    static Dictionary<string, string> s_mpStrStr = new Dictionary<string, string>();
    static int s_loadcount = -1;

    //
    //  Looks up the localized feedback string for the given category and base error string.
    //  Returned string may contain madlibs.
    //  
    //  P A R A M E T E R S
    //  strBase         base string for lookup
    //  variant         if positive, appended to the base string to select a variant
    //
    //  R E M A R K S
    //  The returned string may be null, indicating that we couldn't find any message for it.
    //

    public static string StrTextForCommand(string strBase, int variant = -1)
    {
        string strLocale = strBase;

        // Only a positive variant is appended, so 0 and the default -1 both look up the bare base
        // string; "nofood" with variant 2 looks up "nofood2".
        if (variant > 0)
            strLocale += variant;
        EnsureLoaded();
        string strResult;
        if (s_mpStrStr.TryGetValue(strLocale, out strResult))
            return strResult;
        return null;
    }

    static void EnsureLoaded()
    {
        // The table is rebuilt whenever the model's load count changes; starting at -1 forces a
        // load on first use.
        if (s_loadcount == ModelManager.Instance.loadCount)
            return;

        s_loadcount = ModelManager.Instance.loadCount;
        s_mpStrStr.Clear();

        MBucket bkt = ModelManager.GetBucket(BUCKET);
        if (bkt == null || bkt.lines == null)
            return;

        foreach (var line in bkt.lines)
        {
            int n = line.IndexOf(':');
            // A line is split at its first colon, so values may hold colons. Lines with no colon,
            // a leading colon or a trailing colon are skipped, and a later duplicate key
            // overwrites an earlier one.
            if (n < 0 || n < 1 || n >= line.Length - 1)
                continue;
            s_mpStrStr[line.Substring(0, n)] = line.Substring(n + 1);
        }
    }
}
