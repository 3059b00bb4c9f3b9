using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Galaxy.Api;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AchievementTests
{
    // The platform down and the achievements machine fresh, as before a process starts it.
    static void NewProcess()
    {
        Platform.OnShutdown();
        typeof(Achievements).GetField("s_ach", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // The platform started as at boot: its retrieve sent.
    static void StartPlatform(bool fRetrieveFails = false)
    {
        NewProcess();
        GalaxyInstance.Stats().retrieveFails = fRetrieveFails;
        Platform.OnStart();
    }

    static bool FInGalaxy(string strName)
    {
        bool fUnlocked = false;
        uint t = 0;
        GalaxyInstance.Stats().GetAchievement(strName, ref fUnlocked, ref t);
        return fUnlocked;
    }

    static void Until(Func<bool> f)
    {
        for (int i = 0; i < 600 && !f(); i++) StandIn.Frame();
        Assert.True(f());
    }

    static string PopupText() => string.Join("\n", Popup.instance.GetComponentsInChildren<Text>().Select(t => t.text));

    [Fact]
    public void ASignInPlayGrantsItsAchievementAndTellsWhatIsUnlocked()
    {
        NewProcess();
        TestGame.Boot();
        Until(() => WestOfLoathing.instance != null && WestOfLoathing.instance.state_machine.IsState(TitleStateWaa.NAME));
        WestOfLoathing.instance.StartGameplay(SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null));
        Until(() => WestOfLoathing.instance.state_machine.IsState(ChooseClassState.NAME));
        UI.instance.GetComponentsInChildren<Button>().First(b => b.name == "moxie").OnPointerClick(null);
        Until(() => WestOfLoathing.instance.state_machine.IsState(GameplayState.NAME) && !FadeState.isFading);
        Assert.False(FInGalaxy("ach_sign_reader"));
        var sign = Waa.instance.ElementForId("ach_sign").GetComponentInChildren<Shootable>();

        sign.FakeOnShoot();                                                 // the player walks up and reads it
        Until(() => PopupText().Contains("Achievement Sign Reader: unlocked."));
        Assert.Contains("Achievement Sharpshooter (never granted): locked.", PopupText());
        Assert.True(FInGalaxy("ach_sign_reader"));

        StandIn.SetKey(KeyCode.DownArrow, true);                            // a step away, and back
        StandIn.Frame();
        StandIn.SetKey(KeyCode.DownArrow, false);
        sign.FakeOnShoot();
        Until(() => PopupText().Contains("Sign Reader was unlocked already. Granting it again."));
        Assert.Contains("Achievement Sign Reader: unlocked.", PopupText());
        Assert.False(FInGalaxy("ach_sharpshooter"));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void GrantsWaitForTheRetrieveAndAreDroppedWithoutThePlatform()
    {
        StartPlatform();
        Assert.False(Platform.FIsReady());                                  // the retrieve is out
        Achievements.GiveAchievement("at_early");
        Assert.False(FInGalaxy("at_early"));                                // queued
        Assert.Equal(TFN.Nil, Achievements.HasAchievement("at_early"));     // unknown until retrieved

        Platform.OnUpdate();                                                // retrieved: flushed, a store sent
        Assert.True(FInGalaxy("at_early"));
        Assert.Equal(TFN.True, Achievements.HasAchievement("at_early"));
        Assert.False(Platform.FIsReady());
        Platform.OnUpdate();                                                // stored
        Assert.True(Platform.FIsReady());

        Achievements.GiveAchievement("at_late");                            // when ready: at once
        Assert.Equal(TFN.True, Achievements.HasAchievement("at_late"));
        Assert.Equal(TFN.False, Achievements.HasAchievement("at_never"));

        Platform.OnShutdown();
        Achievements.GiveAchievement("at_dropped");                         // no platform: not queued
        StartPlatform();
        Platform.OnUpdate();
        Assert.Equal(TFN.False, Achievements.HasAchievement("at_dropped"));
    }

    [Fact]
    public void AFailedRetrieveIsLoggedAndLeavesTheAnswersUnknownWhileGrantsStillGo()
    {
        var log = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(log);
        try
        {
            StartPlatform(fRetrieveFails: true);
            Platform.OnUpdate();
            Assert.True(Platform.FIsReady());                               // boot doesn't wait on it
            Assert.Contains("Failed to retrieve achievements", log.ToString());

            Achievements.GiveAchievement("at_after_failure");
            Assert.True(FInGalaxy("at_after_failure"));
            Assert.Equal(TFN.Nil, Achievements.HasAchievement("at_after_failure"));
            Assert.Equal(0, MExpression.Evaluate("hasachievement(at_after_failure)"));
        }
        finally
        {
            Console.SetOut(stdout);
            StartPlatform();
            Platform.OnUpdate();
        }
    }
}
