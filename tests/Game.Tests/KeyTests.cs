/*
 * Tests key names, keymap parsing and saving, queued script lines and skill-disabling description
 * scripts, each against data parsed inline after clearing the ModelManager. Keymaps come from the
 * keymappings2 bucket, one line per map in the form name:Key=Code|Code. A changed map is stored in
 * the player's permaflags under keymap_ followed by the map name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class KeyTests
{
    [Fact]
    public void KeyNamesSplitIntoMenuLabels()
    {
        // Menu labels are the underscore-separated parts with capitals inside a part spaced out;
        // None yields false.
        Assert.True(Key.Menus_CharacterSheet.FTrySplitMenus(out string[] menus));
        Assert.Equal(new[] { "Menus", "Character Sheet" }, menus);
        Assert.True(Key.Combat_Action_Up.FTrySplitMenus(out menus));
        Assert.Equal(new[] { "Combat", "Action", "Up" }, menus);
        Assert.False(Key.None.FTrySplitMenus(out menus));
        // Str applies the same spacing to Key and to KeyCode names.
        Assert.Equal("Show Hide Overlay", Key.Menus_ShowHideOverlay.Str());
        Assert.Equal("Page Up", KeyCode.PageUp.Str());
        // The remapping screen lists (Key)1 to (Key)48; the jump comes after them.
        Assert.Equal(Key.Combat_Target_Next, (Key)48);
    }

    [Fact]
    public void Keymappings2LinesParseIntoKeyInfo()
    {
        // Clearing first leaves only these three lines as keymaps; the middle one has no name and
        // colon, and only the two named maps are looked up.
        ModelManager.Instance.Clear();
        ModelManager.Instance.Parse(@"{ ""buckets"": { ""keymappings2"": [
            ""wasd:Interact=E|Space,UI_Up=W|UpArrow|Keypad8|X,Nonsense=Q,UI_Down=NoSuchCode"",
            ""no name here"",
            ""arrows:UI_Up=UpArrow"" ] } }");

        KeyMapping km = MKeyMapping.KeymapFind("wasd");
        Assert.Equal("wasd", km.name);
        Assert.Equal(KeyCode.E, km.KeycodeForKey(Key.Interact));
        // The second argument indexes the codes listed for a key, so index 1 is Space.
        Assert.Equal(KeyCode.Space, km.KeycodeForKey(Key.Interact, 1));
        // Only the first three codes count; an unknown key is skipped and an unknown code is unbound.
        Assert.Equal(KeyCode.Keypad8, km.KeycodeForKey(Key.UI_Up, 2));
        Assert.Equal((KeyCode)0, km.KeycodeForKey(Key.UI_Down));

        // The first line is the default. A changed mapping is saved in the permaflags and read back,
        // customised, after the next data load.
        Assert.Equal("wasd", MKeyMapping.KeymapFindOrGetDefault("nosuch", out string used).name);
        Assert.Equal("wasd", used);
        km = MKeyMapping.KeymapFind("arrows");
        km.FMapKey(Key.UI_Up, KeyCode.I);
        MKeyMapping.AddOrUpdateMapping(km);
        Assert.Equal("arrows:UI_Up=UpArrow|I", MPlayer.instance.permaflags.GetString("keymap_arrows", null));
        ModelManager.Instance.IncrementLoadCount();
        km = MKeyMapping.KeymapFindOrGetDefault("arrows", out used);
        Assert.True(km.isCustomized);
        Assert.Equal(KeyCode.I, km.KeycodeForKey(Key.UI_Up, 1));
        // Removed so later tests see the stock arrows map.
        MPlayer.instance.permaflags.RemoveKey("keymap_arrows");
    }

    [Fact]
    public void QueuedLineWaitsForItsDelay()
    {
        TestGame.MainScene();
        MPlayer.instance.Clear();
        ModelManager.Instance.Clear();
        ModelManager.Instance.Parse(@"{ ""scripts"": { ""wait"": { ""start"": [
            [""queue"", ""0.5""], [""addflag"", ""late""], [""addflag"", ""early""] ] } } }");

        // The queue line defers only the line after it: early, two lines down, is set before Run
        // returns, while late waits out the half second.
        new ScriptContext("wait", MPlayer.instance).Run();
        Assert.Equal(1, MExpression.Evaluate("early"));
        int cFrames = 0;
        // Capped at 100 frames so a queue that never fires ends the loop and fails InRange instead
        // of hanging.
        while (MExpression.Evaluate("late") == 0 && cFrames < 100) { StandIn.Frame(); cFrames++; }
        // Half a second of world time at 60 frames a second, give or take the frame it starts on.
        Assert.InRange(cFrames, 30, 32);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void DisableskillInADescriptionScriptDisallowsTheButton()
    {
        TestGame.MainScene();
        ModelManager.Instance.Clear();
        ModelManager.Instance.Parse(@"{ ""items"": {
            ""pistol"": { ""name"": ""pistol"", ""desc_script"": ""desc_pistol"" },
            ""cannon"": { ""name"": ""cannon"", ""desc_script"": ""desc_cannon"" } },
          ""scripts"": {
            ""desc_pistol"": { ""start"": [ [""say"", ""Bang.""], [""disableskill"", ""Out of bullets.""] ] },
            ""desc_cannon"": { ""start"": [ [""superdisableskill"", ""Too heavy.""] ] } } }");
        // The combat manager prefab supplies the item action grid; the button AddAction returns is
        // filled from the item's description script by UpdateState below.
        var cm = Object.Instantiate(Resources.Load<GameObject>("prefabs/combat/manager")).GetComponent<CombatManager>();
        var cab = cm.itemActionGrid.AddAction(null, null, null, true);

        cab.item = ModelManager.GetItem("pistol");
        cab.UpdateState(null, null);
        // disableskill puts its text after the say line and leaves the button enabled but not
        // allowed.
        Assert.Equal("Bang.\nOut of bullets.", cab.description);
        Assert.True(cab.isEnabled);
        Assert.False(cab.isAllowed);

        cab.item = ModelManager.GetItem("cannon");
        cab.UpdateState(null, null);
        // superdisableskill gives only its own text here and turns the button off entirely.
        Assert.Equal("Too heavy.", cab.description);
        Assert.False(cab.isEnabled);

        cab.item = ModelManager.GetItem("pistol");      // the super-disable was the cannon's alone
        cab.UpdateState(null, null);
        Assert.True(cab.isEnabled);
    }
}
