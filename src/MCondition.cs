//===================================================================================================================
//  class MCondition
//===================================================================================================================

public class MCondition
{
    /// <summary>
    /// Raw condition text as passed in; Evaluate hands it to MExpression on each call.
    /// </summary>
    public string original;

    public bool fParsedCorrectly
    {
        get;
        private set;
    }

    public MCondition(string s)
    {
        original = s;
        // Always set true here, since the constructor does no parsing.
        fParsedCorrectly = true;
    }


    public override string ToString()
    {
        return "(" + original + ")";
    }

    public bool Evaluate()
    {
        // Any nonzero result, such as 2 or -1, counts as true; only 0 gives false.
        return MExpression.Evaluate(original) != 0 ? true : false;
    }
}
