/*
 * Exercises achievement grants against the Galaxy stats backend, driving the platform by hand.
 * Each test resets static state through reflection and starts the platform, then calls
 * Platform.OnUpdate, which, as the asserts show, lets one pending request (first the retrieve,
 * then the store) complete per call. Grants made before the retrieve completes are held and then
 * flushed, and grants made with the platform shut down are dropped. One test goes through the
 * game, shooting a sign that grants an achievement and reading the popup it raises.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Galaxy.Api;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

public class AchievementTests
{
    // The platform down, its achievements (kept for a run) and the achievements machine fresh, as
    // before a process starts it.
    static void NewProcess()
    {
        // The Galaxy-side unlocked dictionary and the Achievements singleton both outlive a test,
        // so grants from an earlier test would show here unless both are cleared.
        Platform.OnShutdown();
        ((System.Collections.IDictionary)typeof(IStats).GetField("unlocked", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(GalaxyInstance.Stats())).Clear();
        typeof(Achievements).GetField("s_ach", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // The platform started as at boot: its retrieve sent.
    static void StartPlatform(bool fRetrieveFails = false)
    {
        NewProcess();
        // Set before OnStart, which sends the retrieve, so that request already sees the failure
        // flag.
        GalaxyInstance.Stats().retrieveFails = fRetrieveFails;
        Platform.OnStart();
    }

    static bool FInGalaxy(string strName)
    {
        bool fUnlocked = false;
        // The time out-value is discarded; only the Galaxy-side unlocked flag is returned,
        // whatever Achievements itself believes.
        uint t = 0;
        GalaxyInstance.Stats().GetAchievement(strName, ref fUnlocked, ref t);
        return fUnlocked;
    }

    /// <summary>
    /// Joins every Text under the popup so one Contains can match any of its lines.
    /// </summary>
    static string PopupText() => string.Join("\n", Popup.instance.GetComponentsInChildren<Text>().Select(t => t.text));

    [Fact]
    public void ASignInPlayGrantsItsAchievementAndTellsWhatIsUnlocked()
    {
        NewProcess();
        NewGame("moxie");
        Assert.False(FInGalaxy("ach_sign_reader"));
        var sign = Waa.instance.ElementForId("ach_sign").GetComponentInChildren<Shootable>();

        sign.FakeOnShoot();                                                 // the player walks up and reads it
        Until(() => PopupText().Contains("Achievement Sign Reader: unlocked."));
        Assert.Contains("Achievement Sharpshooter (never granted): locked.", PopupText());
        Assert.True(FInGalaxy("ach_sign_reader"));

        Press(KeyCode.DownArrow, cAfter: 0);                                // a step away, and back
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
        // The store sent by the flush is still pending, so the platform is not ready yet.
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
        // The failure is written to standard output, so output is captured here; finally restores
        // it and starts a platform whose retrieve works, for the tests that follow.
        Console.SetOut(log);
        try
        {
            StartPlatform(fRetrieveFails: true);
            Platform.OnUpdate();
            Assert.True(Platform.FIsReady());                               // boot doesn't wait on it
            Assert.Contains("Failed to retrieve achievements", log.ToString());

            Achievements.GiveAchievement("at_after_failure");
            Assert.True(FInGalaxy("at_after_failure"));
            // The grant still reaches Galaxy, but with no retrieved list HasAchievement stays Nil,
            // which the script function hasachievement reads as 0.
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
