using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// The title's new game: the character creator's gallery, the name prompt, the save it writes, the
// first area and the class choice, played as the player would.
public class NewGameTests
{
    static void Shoot(string strName) =>
        Waa.instance.GetComponentsInChildren<Shootable>().First(s => s.name.Replace("(Clone)", "") == strName).FakeOnShoot();

    static void Press(KeyCode key) => TestGame.Press(key, cAfter: 0);

    static CharacterCreatorShootingGallery Gallery => Waa.instance.GetComponentInChildren<CharacterCreatorShootingGallery>();

    // Booted to the title, new game shot, the gallery waiting.
    static void ToGallery()
    {
        SignSwing.onHit = null;                 // a title of an earlier boot in this process still listens
        TestGame.Boot();
        Until(AtTitle);
        Frames(1);
        Shoot("new_game");
        Until(() => Wol.state_machine.IsState(CreateCharacterStateWaa.NAME));
        Frames(2);
    }

    // The first name through the prompt: typed, or left as it is when text is null.
    static void NameFirst(string text)
    {
        Shoot("firstname");
        Until(() => UI.instance.GetComponentInChildren<DialogPrompt>() != null);
        Frames(1);
        if (text != null) Assert.True(StandIn.Type(text));
        Press(KeyCode.Return);
        Frames(1);
        Assert.Null(UI.instance.GetComponentInChildren<DialogPrompt>());
    }

    static void PlayToTheFirstArea()
    {
        Shoot("play");
        Until(() => Wol.state_machine.HasState(GameplayState.NAME) && Settled() && Waa.instance.waaid == "homestead");
    }

    [Fact]
    public void NewGameFromTheTitleSavesTheCharacterAndStartsInTheFirstArea()
    {
        ToGallery();
        NameFirst("Hank");
        string strLast = Gallery.lastName;
        Assert.Equal("Hank", Gallery.firstName);
        PlayToTheFirstArea();

        string strSave = MPlayer.instance.permaflags.GetString("LAST_SAVED", null);
        Assert.Matches("^save-Hank " + strLast + "-[0-9]+$", strSave);
        var save = JSONObject.ParseStream(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH"), strSave + ".json")));
        var flags = save.GetField("PLAYER").GetField("flags");
        Assert.Equal("Hank " + strLast, flags.GetField("name").str);
        Assert.Equal("Hank", flags.GetField("firstname").str);
        Assert.StartsWith("homestead,", save.GetField("WAA_ID").str);   // saved again on arrival
        Assert.Equal(300, (int)PlayerController.instance.transform.position.x);   // the area's startxy
        Assert.NotNull(UI.worldTrayParent.GetComponentInChildren<OverlayButtonPanel>());
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void TheFirstAreaAsksForAClassOnceAndTheChoiceIsTheClassStat()
    {
        ToGallery();
        PlayToTheFirstArea();
        Until(() => Wol.state_machine.IsState(ChooseClassState.NAME));

        ClickButton("mysticality");
        Frames(1);
        Assert.Equal("mysticality", MPlayer.instance.GetString(MPlayer.KEY_CLASS_STAT));
        Assert.True(Wol.state_machine.IsState(GameplayState.NAME));
        Assert.DoesNotContain(UI.instance.GetComponentsInChildren<Button>(), b => b.name == "mysticality");

        Waa.TeleportToWaa("homestead");          // entering again: the class stays, no second chooser
        Frames(2);
        Until(Settled);
        Frames(30);
        Assert.False(Wol.state_machine.HasState(ChooseClassState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void AnEmptyNameKeepsTheNameShownAndGoingBackLeavesNoSave()
    {
        ToGallery();
        string strFirst = Gallery.firstName;
        NameFirst(null);
        Assert.Equal(strFirst, Gallery.firstName);
        NameFirst("   ");
        Assert.Equal(strFirst, Gallery.firstName);

        Press(KeyCode.Escape);                  // the gallery and the menu both go back: one pop
        Frames(2);
        Assert.True(Wol.state_machine.IsState(TitleStateWaa.NAME));
        Assert.False(Wol.state_machine.HasState(OptionsState.NAME));
        Assert.Empty(Directory.GetFiles(Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH"), "save*"));
        Assert.Empty(StandIn.exceptions);
    }
}
