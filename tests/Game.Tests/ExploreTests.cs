using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static TestGame;

public class ExploreTests
{
    [Fact]
    public void WalkingIntoASignPopsItUpAndTheSheriffsChoiceMakesADeputy()
    {
        TestGame.Boot();
        Until(AtTitle, 300);
        NewGameIn("town");

        // The area's onenter shows its title card until a key is pressed.
        Assert.Equal(new[] { "DUSTY GULCH", "[1]", "Press any key" }, Lines(TopTitlePopup.instance));
        Press(KeyCode.Space);
        Assert.False(TopTitlePopup.instance.isTriggered);

        // Walking right runs into the sign, whose "popup" entry state picks the Popup.
        Press(KeyCode.RightArrow, 15);
        Assert.True(Popup.instance.isTriggered);
        Assert.Equal(new[] { "Dusty Gulch. Pop. 12." }, Lines(Popup.instance));

        // A click on the sheriff walks there; his script opens the dialog, and option 1 swears the player in.
        ShootElement("sheriff");
        for (int i = 0; i < 300 && !Dialog.instance.isTriggered; i++) StandIn.Frame();
        Assert.Equal("Ask for a job", Lines(Dialog.instance)[2]);
        Press(KeyCode.Alpha1);
        Assert.Equal(1, MPlayer.instance.GetInt("town_deputy", 0));
        Assert.Equal(1, MPlayer.instance.CItem("town_badge"));
        Assert.Contains("You acquire an item: deputy badge", Lines(Dialog.instance));

        // With the fade group a dialog prefab has, a pass that leaves no option closes the dialog before it has faded
        // in; it still hides and gives back its control group.
        Dialog.instance.ForceUntrigger();
        Until(() => !Dialog.instance.gameObject.activeSelf);
        var cgFade = Dialog.instance.gameObject.AddComponent<CanvasGroup>();
        cgFade.alpha = 0f;
        typeof(Dialog).GetField("m_cgroupFadeDialog", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Dialog.instance, cgFade);
        int grp = ControlLegend.activeGroup;
        ModelManager.Instance.Parse(@"{""scripts"":{""town_aside"":{""start"":[[""say"",""Howdy.""]]}}}");
        new ScriptContext("town_aside", MPlayer.instance).Run();
        Frames(1);
        Assert.False(Dialog.instance.gameObject.activeSelf);
        Assert.Equal(grp, ControlLegend.activeGroup);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void AClickOnAnotherElementWhileWalkingRunsItsScriptOnArrival()
    {
        TestGame.Boot();
        Until(AtTitle, 300);
        NewGameIn("town");
        Press(KeyCode.Space);

        // On the way to the saloon door, a click on the sheriff: the walk turns to him and his dialog opens there.
        ShootElement("saloon_door");
        Frames(20);
        ShootElement("sheriff");
        Until(() => Dialog.instance.isTriggered, 300);
        Assert.Equal("Ask for a job", Lines(Dialog.instance)[2]);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void TheBarkeepsPromptAsksTheNameAndAnEmptyAnswerGivesTheDefault()
    {
        TestGame.Boot();
        Until(AtTitle, 300);
        NewGameIn("saloon");
        Press(KeyCode.Space);

        ShootElement("barkeep");
        Until(() => UI.instance.GetComponentInChildren<DialogPrompt>() != null, 300);
        Assert.Equal("The barkeep wipes a glass. \"What do folks call you?\"", UI.instance.GetComponentInChildren<DialogPrompt>().text);
        Press(KeyCode.Return);
        Assert.Contains("\"Pleased to meet you, stranger.\"", Lines(Dialog.instance));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void IfTakesOneLineAndAnElseOneMoreQueueAndAsideRunTheirLineLater()
    {
        TestGame.MainScene();
        StandIn.Frame();
        MPlayer.instance.Clear();
        ModelManager.Instance.Clear();
        ModelManager.Instance.Parse(@"{ ""scripts"": { ""nest"": { ""start"": [
            [""if"", ""1""], [""if"", ""0""], [""addflag"", ""a""], [""else""], [""addflag"", ""b""], [""else""], [""addflag"", ""c""],
            [""addflag"", ""n,2""],
            [""queue""], [""if"", ""n>1""], [""addxp"", ""n""],
            [""aside""], [""addflag"", ""s""],
            [""addflag"", ""n,7""] ] } } }");

        var state = ModelManager.GetScript("nest").firstState;
        Assert.Equal(new[] { MCommand.Op.IF, MCommand.Op.ADDFLAG, MCommand.Op.QUEUE, MCommand.Op.ASIDE, MCommand.Op.ADDFLAG }, state.commands.Select(c => c.op));
        var cmdIf = state.commands[0];
        Assert.Equal(MCommand.Op.IF, cmdIf.CmdBlock(0).op);               // the inner if is the outer one's line...
        Assert.Equal(1, cmdIf.CmdBlock(0).elseBlockSize);                 // ...and takes the first else
        Assert.Equal(MCommand.Op.ADDFLAG, cmdIf.CmdElseBlock(0).op);      // the second else is the outer one's
        Assert.Equal(MCommand.Op.IF, state.commands[2].CmdBlock(0).op);   // queue holds the if, which holds addxp

        new ScriptContext("nest", MPlayer.instance).Run();
        Assert.Equal(new[] { 0, 1, 0, 7, 0 }, new[] { "a", "b", "c", "n", "s" }.Select(k => MPlayer.instance.GetInt(k, 0)));
        Assert.Equal(0, MPlayer.instance.GetInt("xp", 0));

        Frames(3);
        // The queued line's arguments were read when it was queued (n was 2), not when it ran.
        Assert.Equal(2, MPlayer.instance.GetInt("xp", 0));
        Assert.Equal(1, MPlayer.instance.GetInt("s", 0));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void ConditionsReadFlagsAndItemsAndUnknownNamesReadAsZero()
    {
        MPlayer.instance.Clear();
        MPlayer.instance.SetInt("deputy", 1);
        MPlayer.instance.SetInt("bullets", 6);

        Assert.Equal(1, MExpression.Evaluate("hasflag(deputy) && hasitem(badge)<1"));
        Assert.Equal(0, MExpression.Evaluate("hasflag(nosuchflag)"));
        Assert.Equal(0, MExpression.Evaluate("nosuchflag"));
        Assert.Equal(1, MExpression.Evaluate("!nosuchflag"));
        Assert.Equal(0, MExpression.Evaluate("nosuchfunction(deputy)"));
        // Booleans split at the first operator, right side first: 0 && (0 || 1).
        Assert.Equal(0, MExpression.Evaluate("0 && 0 || 1"));
        Assert.Equal(1, MExpression.Evaluate("bullets <> 5 && bullets !< 6"));
        Assert.Equal(4, MExpression.Evaluate("max(1,(bullets-2))"));
        Assert.Equal(14, MExpression.Evaluate("2+3*4"));                     // '*' before '+'
        Assert.Equal(6, MExpression.Evaluate("bullets/0"));
        Assert.Equal(6, MExpression.Evaluate("bullets%0"));
        Assert.Equal(0, MExpression.Evaluate("divisible(bullets,0)"));
        Assert.False(new MCondition("bullets>6 || nosuchflag").Evaluate());
    }
}
