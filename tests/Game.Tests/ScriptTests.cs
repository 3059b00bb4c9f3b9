using Xunit;

public class ScriptTests
{
    [Fact]
    public void ParsedDataAndExpressionsReadThePlayer()
    {
        ModelManager.Instance.Clear();
        ModelManager.Instance.Parse(@"{ ""items"": { ""knife"": { ""name"": ""knife"", ""slot"": ""weapon"" } },
            ""scripts"": { ""hello"": { ""start"": [ [""addflag"", ""met,3""] ] } } }");
        Assert.NotNull(ModelManager.GetItem("knife"));
        Assert.NotNull(ModelManager.GetScript("hello"));

        MPlayer.instance.SetInt("gold", 5);
        Assert.Equal(11, MExpression.Evaluate("gold*2+1"));
        // No precedence: evaluated left to right.
        Assert.Equal(20, MExpression.Evaluate("2+3*4"));
        Assert.Equal(1, MExpression.Evaluate("gold>4"));
        Assert.Equal(0, MExpression.Evaluate("nosuchflag"));
    }
}
