using System.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

// The options screens played as the player would: the options sign or Escape, the sliders by the UI
// keys, the buttons, dropdown items and key rows by a click.
public class OptionsTests
{
    static void Press(KeyCode key) => TestGame.Press(key, cAfter: 0);

    // A click on the first active object of that name on the UI, as the host's "click"; then a frame.
    static void Click(string strName)
    {
        var gobj = UI.instance.GetComponentsInChildren<Transform>().First(x => x.name == strName || x.name == strName + "(Clone)").gameObject;
        Assert.True(TestGame.Click(gobj));
        StandIn.Frame();
    }

    static void ToTitle(bool fFresh = true)
    {
        TestGame.Boot(fFresh);
        Until(AtTitle);
        Frames(2);
    }

    // The sign shot, then the state it leads to.
    static void ShootSign(string strName)
    {
        TestGame.ShootSign(strName);
        Until(() => Wol.state_machine.IsState(strName == "options" ? OptionsState.NAME : GameplayState.NAME));
        Frames(2);
    }

    static void ToRemapKeys()
    {
        ToTitle();
        ShootSign("options");
        Click("keyboard_button");
        Click("remap_button");
        Frames(1);
    }

    static RemapKeys Remap => UI.instance.GetComponentInChildren<RemapKeys>();

    [Fact]
    public void ARemapConflictsOnlyWithinItsCategoryAndIsSavedAsACustomMapping()
    {
        ToRemapKeys();
        Click("add");                               // the first row: Interact (Space, Return)
        Press(KeyCode.Alpha1);                      // reserved: still waiting
        Assert.True(Remap.isWaitingForBinding);
        Press(KeyCode.M);                           // the map key, in the same category
        Click("save_keys");
        Assert.True(Wol.state_machine.IsState(ConfirmState.NAME));
        Click("no");                                // "Let me fix it"
        Assert.NotNull(Remap);

        Click("keycode3");                          // M off again
        Click("add");
        Press(KeyCode.Q);                           // used by UI_ScrollLeft: another category
        Assert.Equal(1f, MPlayer.instance.dialogSpeed);     // the options screen below kept still
        Click("save_keys");
        Assert.True(Wol.state_machine.IsState(KeyboardOptionsState.NAME));
        Assert.Equal("Default - Custom", MPlayer.instance.keymapping);
        Assert.Equal(KeyCode.Q, KeyMapping.Keycode(Key.Interact, 2));
        Assert.StartsWith("Default - Custom:Interact=Space|Return|Q,", MPlayer.instance.permaflags.GetString("keymap_Default - Custom", null));
        Assert.Equal(KeyCode.None, MKeyMapping.KeymapFind("Default").KeycodeForKey(Key.Interact, 2));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void DiscardedRemapsLeaveTheMappingAsItWas()
    {
        ToRemapKeys();
        Click("add");
        Press(KeyCode.K);
        Click("close_remap");
        Assert.True(Wol.state_machine.IsState(ConfirmState.NAME));   // "Discard your changes?"
        Click("yes");
        Assert.Null(Remap);
        Assert.Equal("Default", MPlayer.instance.keymapping);
        Assert.Equal(KeyCode.None, KeyMapping.Keycode(Key.Interact, 2));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void ATestedResolutionRevertsUnlessKept()
    {
        ToTitle();
        ShootSign("options");
        Assert.Contains(SoundPlayer.instance.GetComponents<AudioSource>(), a => a.isPlaying && a.clip.name == "options_open");   // uisounds
        Click("video_button");
        Click("resolution");
        Click("Item 14: 1280x720");
        Click("test_button");
        Assert.Equal(1280, Screen.width);
        Frames(330);                                // the 5 second countdown runs out
        Assert.Equal(1920, Screen.width);
        Assert.True(Wol.state_machine.IsState(VideoOptionsState.NAME));

        Click("test_button");
        Click("keep_button");
        Assert.Equal(1280, Screen.width);
        Assert.True(Wol.state_machine.IsState(OptionsState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void TheVideoOptionsGoByTheUIKeys()
    {
        ToTitle();
        ShootSign("options");
        Click("video_button");
        var vid = UI.instance.GetComponentInChildren<VideoOptions>();
        Press(KeyCode.Return);                      // the top row: the resolution list opens
        Assert.NotNull(vid.resolutionDropdown.dropdown);
        Press(KeyCode.UpArrow);                     // from 1920x1080 up to 1820x1024
        Press(KeyCode.Return);
        Assert.Null(vid.resolutionDropdown.dropdown);
        for (int i = 0; i < 5; i++) Press(KeyCode.DownArrow);  // fullscreen, quality, night mode, no light flashing, test
        Press(KeyCode.Return);
        Assert.True(vid.isTesting);
        Assert.Equal(1820, Screen.width);
        Press(KeyCode.Return);                      // kept
        Assert.Equal(1820, Screen.width);
        Assert.True(Wol.state_machine.IsState(OptionsState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void TheKeyboardOptionsChooseAStockMappingByTheUIKeys()
    {
        ToTitle();
        ShootSign("options");
        Click("keyboard_button");
        Click("remap_button");
        Press(KeyCode.Return);                      // the remap screen's key, not the list's below it
        Assert.Null(UI.instance.GetComponentInChildren<KeyboardOptions>().keymapDropdown.dropdown);
        Press(KeyCode.Escape);
        Assert.True(Wol.state_machine.IsState(KeyboardOptionsState.NAME));
        Press(KeyCode.Return);                      // the top row: the mapping list opens
        Press(KeyCode.DownArrow);                   // from Default down to Arrows
        Press(KeyCode.Return);
        Assert.Equal("Arrows", KeyMapping.current.name);
        Assert.Equal("Arrows", MPlayer.instance.keymapping);
        Assert.True(Wol.state_machine.IsState(KeyboardOptionsState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void OptionsSurviveARestart()
    {
        ToTitle();
        ShootSign("options");
        Assert.Null(UI.instance.GetComponentInChildren<OptionsMenuToggle>());   // character options only in a game
        for (int i = 0; i < 3; i++) Press(KeyCode.DownArrow);                  // down to the sound effects
        Press(KeyCode.Q);
        Press(KeyCode.Q);
        Click("keyboard_button");
        Click("key_mapping");
        Click("Item 1: Arrows");
        Click("remap_button");
        Frames(1);
        Click("add");
        Press(KeyCode.K);
        Click("save_keys");
        Press(KeyCode.Escape);                      // keyboard options closed, then the options
        Press(KeyCode.Escape);
        Until(() => Wol.state_machine.IsState(TitleStateWaa.NAME));

        Wol.StartGameplay(SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null));
        MPlayer.instance.SetString(MPlayer.KEY_CLASS_STAT, "muscle");
        Until(() => Wol.state_machine.IsState(GameplayState.NAME) && Settled());
        Frames(30);
        Press(KeyCode.Escape);
        Assert.True(Wol.state_machine.IsState(OptionsState.NAME));
        Frames(1);
        Click("option_toggle");                     // auto-level, a per-character flag
        Click("main_menu_button");
        Until(() => Wol.state_machine.IsState(TitleStateWaa.NAME) && Settled());

        ToTitle(false);
        Assert.Equal("Arrows - Custom", KeyMapping.current.name);
        Assert.Equal(KeyCode.K, KeyMapping.Keycode(Key.Interact, 2));
        Assert.Equal(80, MPlayer.instance.sfxLevel);
        Frames(1);
        Wol.audioMixer.GetFloat("SFX_level", out float db);
        Assert.Equal(20f * Mathf.Log10(0.8f), db, 3);
        ShootSign("continue");
        Until(Settled);
        Frames(30);
        Press(KeyCode.Escape);
        Frames(1);
        Assert.Equal("80%", UI.instance.GetComponentInChildren<Options>().sfxLevelText.text);
        Assert.True(UI.instance.GetComponentInChildren<OptionsMenuToggle>().isOn);
        Assert.Empty(StandIn.exceptions);
    }
}
