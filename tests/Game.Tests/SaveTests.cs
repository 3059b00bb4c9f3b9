/*
 * Each test boots the game through TestGame and then drives it as a player would: it shoots title
 * signs, presses keys, clicks buttons and steps frames, using Until to wait for the state it
 * needs. Save files sit in SavedGame.strSavePath as the save name plus .json, and tests read or
 * rewrite them directly to check what was stored or to feed in bad data. Boot(false) restarts the
 * game while keeping what was saved, which is how the tests check that data outlives a restart.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// Saves, continue, the load menu, deleting a save, autosave and permaflags, through the running game.
public class SaveTests
{
    // In gameplay, in the area it asks for, the area up.
    static bool InGame() =>
        Wol.state_machine.HasState(GameplayState.NAME) && PlayerController.instance != null
        && Waa.instance.waaid == Waa.waareqTeleport.waaid && Waa.instance.isLoaded && !Waa.instance.isLoadingOrGoingToLoad;

    // The title up, its signs started.
    static void Title() { Until(() => AtTitle() && Waa.instance.waaid == "title_screen"); StandIn.Frame(); }

    static string SavePath(string strSave) => Path.Combine(SavedGame.strSavePath, strSave + ".json");

    // A character made as new game makes one (host.md 6.2), played until its first area is up.
    static string NewCharacter(string strFirst, string strLast)
    {
        // NewGame writes the save and returns its name; Until then waits past the
        // character-creation area so tests start in the first real area.
        var strSave = SavedGame.NewGame(strFirst, strLast, strFirst + " " + strLast, false, 100, null);
        Wol.StartGameplay(strSave);
        Until(() => InGame() && Waa.instance.waaid != "create_character");
        return strSave;
    }

    static void ToTitle() { Wol.ReturnToTitle(); Title(); }

    // A click, then a frame (as the host does).
    static void Click(string strName)
    {
        ClickButton(strName);
        StandIn.Frame();
    }

    static string[] Rows() =>
        UI.instance.GetComponentsInChildren<LoadMenuItem>().Select(item => item.text).ToArray();

    [Fact]
    public void ContinueResumesTheLastSaveAndTheLoadMenuSwitchesToTheOther()
    {
        TestGame.Boot();
        Title();
        var strBob = NewCharacter("Bob", "Earp");
        ToTitle();
        var strAda = NewCharacter("Ada", "Smith");
        // Moved and flagged just before leaving, so only the save made on the way out can hold
        // these values.
        PlayerController.instance.transform.position = new Vector3(420, 0, 30);
        MPlayer.instance.permaflags.SetInt("save_perma", 3);
        ToTitle();                                                   // leaving gameplay saves Ada where she stood

        TestGame.Boot(false);                                        // the game started again
        Title();
        Assert.Equal(3, MPlayer.instance.permaflags.GetInt("save_perma", 0));
        // With saves on disk the title offers continue and load; with none, as at the end of the
        // delete test, only three signs stand.
        Assert.Equal(new[] { "new_game", "continue", "load", "options", "quit" },
            Waa.instance.GetComponentsInChildren<SignSwing>().Select(s => s.uiName));
        // C at the title continues the last save, which is Ada's because she was saved on leaving
        // after Bob.
        Press(KeyCode.C, cAfter: 0);
        Until(InGame);
        Assert.Equal("Ada Smith", MPlayer.instance.name);
        Assert.Equal(new Vector3(420, 0, 30), PlayerController.instance.transform.position);

        ToTitle();
        ShootSign("load");
        Until(() => Wol.state_machine.IsState(LoadState.NAME));
        Assert.Equal(new[] { "Ada Smith\nPlayed 00:00:00", "Bob Earp\nPlayed 00:00:00" }, Rows());
        // Picking a row returns to the title and makes that save the last one rather than loading
        // it, so continue afterwards brings up Bob.
        Click("Bob Earp");
        Title();
        Assert.Equal(strBob, SavedGame.StrLastSaved());
        ShootSign("continue");
        Until(InGame);
        Assert.Equal("Bob Earp", MPlayer.instance.name);
        Assert.True(File.Exists(SavePath(strAda)));
        Assert.Empty(StandIn.exceptions);
    }

    // Bob's save, then Ada's, and the game started again with the load menu open on them.
    static (string, string) LoadMenuOnTwoSaves()
    {
        TestGame.Boot();
        Title();
        // Written straight to disk without playing; Ada is made second, so she is the last saved.
        var strBob = SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null);
        var strAda = SavedGame.NewGame("Ada", "Smith", "Ada Smith", true, 100, null);
        TestGame.Boot(false);
        Title();
        ShootSign("load");
        Until(() => Wol.state_machine.IsState(LoadState.NAME));
        return (strBob, strAda);
    }

    [Fact]
    public void TheLoadMenuPicksASaveByTheUIKeys()
    {
        var (strBob, strAda) = LoadMenuOnTwoSaves();
        Assert.Equal(new[] { "Ada Smith\nPlayed 00:00:00", "Bob Earp\nPlayed 00:00:00" }, Rows());
        Assert.Equal(strAda, SavedGame.StrLastSaved());             // the highlight starts on the last save
        // The highlight starts on Ada's row, so one step down reaches Bob's.
        Press(KeyCode.DownArrow, cAfter: 0);                         // the second row
        Press(KeyCode.Return, cAfter: 0);
        Title();
        Assert.Equal(strBob, SavedGame.StrLastSaved());
        ShootSign("continue");
        Until(() => Wol.state_machine.HasState(GameplayState.NAME) && Settled());
        Assert.Equal("Bob Earp", MPlayer.instance.name);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void DeletingASaveAsksFirstAndACancelKeepsIt()
    {
        var (strBob, strAda) = LoadMenuOnTwoSaves();

        Click("delete");                                             // the first row: Ada
        Assert.True(Wol.state_machine.IsState(ConfirmState.NAME));
        // The confirm text names the character of the row whose delete was clicked.
        Assert.Contains(UI.instance.GetComponentsInChildren<Text>(), t => t.text == "This character, Ada Smith, will be GONE! You can't undo this!");
        Click("no");
        Assert.True(Wol.state_machine.IsState(LoadState.NAME));
        Assert.True(File.Exists(SavePath(strAda)));

        Click("delete");
        Click("yes");
        Assert.False(File.Exists(SavePath(strAda)));
        Assert.True(File.Exists(SavePath(strBob)));
        // After a confirmed delete the menu stays open on the remaining row.
        Assert.Equal(new[] { "Bob Earp\nPlayed 00:00:00" }, Rows());

        Click("delete");                                             // the last one: the menu closes itself
        Click("yes");
        Title();
        Assert.Equal(0, SavedGame.saveCount);
        Assert.Equal(new[] { "new_game", "options", "quit" }, Waa.instance.GetComponentsInChildren<SignSwing>().Select(s => s.uiName));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void SaveAndLoadKeepThePlayersFlagsItemsGearEffectsSkillsStoresAndPlace()
    {
        TestGame.Boot();
        Title();
        var strSave = SavePath(NewCharacter("Bob", "Earp"));
        var player = MPlayer.instance;
        player.SetInt("save_flag", 7);
        player.dailyflags.SetInt("save_daily", 2);
        player.SetString("gear.hat", "0");
        player.AddItem("inv_hat_brown", 1, TFN.True);
        player.AddItem("town_beans", 3, TFN.Nil);
        player.AddEffect("town_dusty");
        player.AddSkill("skill_brawl", 2);
        Store.AddStockItem("save_store", ModelManager.GetItem("town_badge").Clone(), 2, 15);
        PlayerController.instance.transform.position = new Vector3(600, 0, 45);
        // The snapshot is taken during gameplay, because leaving for the title empties the player,
        // as the next assert shows.
        var jsBefore = player.Serialize();

        ToTitle();
        Assert.Empty(MPlayer.instance.items);
        var abSave = File.ReadAllBytes(strSave);
        // The plain save is rewritten as gzip over the same path (File.Create truncates it), so
        // continue must accept the compressed form.
        using (var gz = new GZipStream(File.Create(strSave), CompressionLevel.Optimal)) gz.Write(abSave);   // read back gzipped too
        ShootSign("continue");
        Until(InGame);

        var jsAfter = MPlayer.instance.Serialize();
        // These serialized parts must match text for text; plain flags, gear, counts, store stock
        // and position are then checked by value.
        foreach (var strPart in new[] { "dailyflags", "items", "gear", "effects", "skills", "stores" })
            Assert.Equal(jsBefore.GetField(strPart).ToString(), jsAfter.GetField(strPart).ToString());
        Assert.Equal(7, MPlayer.instance.GetInt("save_flag", 0));
        Assert.Equal("brown hat", MPlayer.instance.ItemGetGear("hat").name);
        Assert.Equal(3, MPlayer.instance.CItem("town_beans"));
        Assert.Equal(2, Store.CItem("save_store", "town_badge"));
        Assert.Equal(new Vector3(600, 0, 45), PlayerController.instance.transform.position);
        Assert.Empty(StandIn.exceptions);
    }

    // A state of that name on the stack, for the guards that look for one.
    class NamedState : GameState { public NamedState(string strName) : base(strName) { } }

    [Fact]
    public void AutosaveRunsOnItsTimerOnPauseOnQuitAndOnLeavingGameplayButNotInCombatOrADialog()
    {
        TestGame.Boot();
        Title();
        var strSave = SavePath(NewCharacter("Bob", "Earp"));
        // With a one-second interval at 60 frames a second, 70 frames span more than a whole
        // interval, while the following 40 span two thirds of one and, as asserted, bring no save.
        Wol.autoSaveInterval = 1;
        bool Saved(Action act)
        {
            // Deleting first makes the file's existence after act proof of a fresh write.
            File.Delete(strSave);
            act();
            return File.Exists(strSave);
        }

        Assert.True(Saved(() => Frames(70)));                       // every autoSaveInterval seconds of real time
        Assert.False(Saved(() => Frames(40)));
        Assert.True(Saved(() => StandIn.Broadcast("OnApplicationPause", true)));

        // A combat state on the stack blocks both the timer save and the pause save.
        Wol.state_machine.Push(new NamedState("combat"));
        Assert.False(Saved(() => Frames(70)));
        Assert.False(Saved(() => StandIn.Broadcast("OnApplicationPause", true)));
        Wol.state_machine.Pop("combat");

        // The option line keeps the dialog open after Run, and while it is triggered the timer
        // does not save; ForceUntrigger closes it before the test goes on.
        ModelManager.Instance.Parse(@"{""scripts"":{""save_talk"":{""start"":[[""say"",""Howdy.""],[""option"",""start"",""Again""]]}}}");
        new ScriptContext("save_talk", MPlayer.instance).Run();
        Assert.True(Dialog.instance.isTriggered);
        Assert.False(Saved(() => Frames(70)));
        Dialog.instance.ForceUntrigger();

        Assert.True(Saved(() => ToTitle()));                         // leaving gameplay

        // Single also asserts there is exactly one permaflags file.
        var strPermaflags = Directory.GetFiles(SavedGame.strSavePath, "permaflags*.json").Single();
        // The save's write time is compared rather than its existence, since the file was last
        // written on leaving gameplay and must stay as it was.
        var tSaved = File.GetLastWriteTimeUtc(strSave);
        File.Delete(strPermaflags);
        StandIn.Broadcast("OnApplicationPause", true);                 // outside gameplay only the permaflags
        Assert.Equal(tSaved, File.GetLastWriteTimeUtc(strSave));
        Assert.True(File.Exists(strPermaflags));

        ShootSign("continue");
        Until(InGame);
        // A long interval keeps the timer out of it, so the save below comes from quitting itself.
        Wol.autoSaveInterval = 1000;
        try
        {
            // The frame after Quit lets the quit handling run before the file is checked.
            Assert.True(Saved(() => { Application.Quit(); StandIn.Frame(); }));
            Assert.False(Saved(() => StandIn.Broadcast("OnApplicationPause", true)));  // nothing after quitting
        }
        finally
        {
            // a new process for the tests that follow
            typeof(WestOfLoathing).GetField("s_fQuitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void NewGameIsRefusedAtTheSaveCap()
    {
        TestGame.Boot();
        Title();
        // With a cap of two, one save still lets new game go on; a second save reaches the cap and
        // new game is refused.
        Wol.maxSavedGames = 2;
        SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null);
        ShootSign("new_game");
        Assert.True(Wol.state_machine.IsState(DelayState.NAME));     // on to the character creator
        ToTitle();

        SavedGame.NewGame("Ada", "Smith", "Ada Smith", true, 100, null);
        ShootSign("new_game");
        Assert.True(Wol.state_machine.IsState(ConfirmState.NAME));
        var texts = UI.instance.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
        Assert.Contains("Too many characters!", texts);
        Assert.Contains(texts, t => t.StartsWith("We can only let you keep 2 saved characters"));
        Click("yes");
        Assert.True(Wol.state_machine.IsState(TitleStateWaa.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void ASaveThatDoesNotLoadGoesBackToTheTitleAndIsLeftAsItWas()
    {
        TestGame.Boot();
        Title();
        var strBob = SavePath(NewCharacter("Bob", "Earp"));
        var strGone = Path.Combine(SavedGame.strSavePath, "save-Gone-1.json");
        // The copy of Bob's save gets its WAA_ID value replaced up to the next quote or comma,
        // leaving the JSON well formed.
        var strText = Regex.Replace(File.ReadAllText(strBob), "\"WAA_ID\": \"[^,\"]*", "\"WAA_ID\": \"nowhere");
        File.WriteAllText(strGone, strText);                         // an area the data does not have
        ToTitle();
        // Marking the broken copy as last saved makes continue load it instead of Bob.
        SavedGame.SetLastSaved("save-Gone-1");

        ShootSign("continue");
        Until(() => Wol.state_machine.IsState(ConfirmState.NAME));
        Assert.Contains(UI.instance.GetComponentsInChildren<Text>(), t => t.text == "Something went wrong!");
        Assert.Equal(strText, File.ReadAllText(strGone));
        Click("yes");
        Title();

        // An empty object shows as a failure row, listed last in the load menu.
        File.WriteAllText(strGone, "{}");                            // no player data
        ShootSign("load");
        Until(() => Wol.state_machine.IsState(LoadState.NAME));
        Assert.Equal("Failed to load:\nsave-Gone-1", Rows().Last());
        Assert.Empty(StandIn.exceptions);
    }
}
