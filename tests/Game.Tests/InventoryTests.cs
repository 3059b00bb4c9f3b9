using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// The inventory, the character sheet and skill levels, played from a new game: the first I opens
// the bag with the starting kit (a book that teaches the hat slot, two hats, a skill per class).
public class InventoryTests
{
    // A new game in the first area, class muscle picked, the inventory opened by its key and closed.
    static void NewGameWithKit()
    {
        NewGame();
        Key(KeyCode.I);
        Assert.True(Machine.IsState(InventoryState.NAME));
    }

    static void Key(KeyCode key) => Press(key, cAfter: 10);

    // A pointer click on the active object of that name, as the host does.
    static void Click(string name)
    {
        GameObject gobj = null;
        foreach (var root in StandIn.roots) if (gobj == null) gobj = Find(root, name);
        Assert.NotNull(gobj);
        TestGame.Click(gobj);
        StandIn.Frame();
    }

    static GameObject Find(GameObject gobj, string name)
    {
        if (!gobj.activeInHierarchy) return null;
        if (gobj.name == name || gobj.name == name + "(Clone)") return gobj;
        foreach (Transform xfm in gobj.transform)
        {
            var found = Find(xfm.gameObject, name);
            if (found != null) return found;
        }
        return null;
    }

    static bool Shown(string name)
    {
        foreach (var root in StandIn.roots) if (Find(root, name) != null) return true;
        return false;
    }

    static int Invid(string id)
    {
        foreach (var item in MPlayer.instance.items.Values) if (item.id == id) return item.invid;
        return 0;
    }

    [Fact]
    public void GearIsEquippedSwappedAndUnequippedInTheInventory()
    {
        NewGameWithKit();
        var player = MPlayer.instance;

        // No hat slot yet: the hat offers no equip button, and a double click leaves it unworn.
        Click("inv_hat_brown");
        Assert.False(Shown("equip"));
        Click("inv_hat_brown");
        Assert.False(player.gear.ContainsKey("hat"));

        // The book's script (in the inventory popup) adds the slot; the book is used up.
        Click("inv_hat_book");
        Click("use");
        Assert.True(InventoryPopup.instance.isTriggered);
        Click("ok");
        Assert.Equal(0, player.gear["hat"]);
        Assert.Equal(0, Invid("inv_hat_book"));
        Assert.Equal(1, player.effects["inv_well_read"]);
        Assert.True(Shown("hat"));

        Click("inv_hat_brown");
        Click("equip");
        Assert.Equal(Invid("inv_hat_brown"), player.gear["hat"]);
        Assert.Equal("2", player.GetString("muscle"));     // brawling 1 + the hat's 1
        Click("inv_hat_black");
        Click("equip");
        Assert.Equal(Invid("inv_hat_black"), player.gear["hat"]);
        Assert.Equal("1", player.GetString("muscle"));

        // A cursed slot keeps its hat.
        player.SetBool("cursed_hat", true);
        Click("inv_hat_brown");
        Assert.False(Find(GameObject.Find("inventory(Clone)"), "equip").GetComponent<Button>().interactable);
        Click("equip");
        Assert.Equal(Invid("inv_hat_black"), player.gear["hat"]);
        player.SetBool("cursed_hat", false);

        Click("inv_hat_black");
        Click("equip");
        Assert.Equal(0, player.gear["hat"]);

        Key(KeyCode.I);                                         // its key closes it
        Assert.True(Machine.IsState(GameplayState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void SkillsCostTheirLevelDoubledOffClassAndLevelOnTheSheetOrByThemselves()
    {
        NewGameWithKit();
        Key(KeyCode.Escape);
        Assert.True(Machine.IsState(GameplayState.NAME));
        var player = MPlayer.instance;
        var brawl = ModelManager.GetSkill("skill_brawl");
        var hex = ModelManager.GetSkill("skill_hex");
        Assert.Equal(10, brawl.XpToUpgrade(2));                // class muscle
        Assert.Equal(20, hex.XpToUpgrade(2));                  // off-class: double
        Assert.Equal(0, brawl.XpToUpgrade(3));                 // past the last level

        // The sheet: 10 XP buys Brawling 2 but not Hexing 2.
        player.AddXP(10);
        Key(KeyCode.C);
        Assert.True(Machine.IsState(CharacterSheetState.NAME));
        var lines = new Dictionary<string, SkillListingLine>();
        foreach (var sll in GameObject.Find("character_sheet(Clone)").GetComponentsInChildren<SkillListingLine>()) lines[sll.titleText.text] = sll;
        Assert.Equal("20", lines["Hexing"].upgradeCostText.text);
        Assert.False(lines["Hexing"].upgradeButton.interactable);
        Assert.True(lines["Brawling"].upgradeButton.interactable);
        TestGame.Click(lines["Brawling"].upgradeButton.gameObject);
        Assert.Equal(2, player.NSkillLevel("skill_brawl"));
        Assert.Equal(0, player.xp);
        Assert.False(lines["Brawling"].upgradeButton.gameObject.activeSelf);   // maxed out
        Key(KeyCode.C);
        Assert.True(Machine.IsState(GameplayState.NAME));

        // Auto-level: XP short of the cheapest level is progress toward it; the rest buys it.
        player.autoLevel = true;
        var ops = new List<string>();
        var addxp = new MCommand(MCommand.Op.ADDXP);
        addxp.AddArg("15");
        addxp.Execute(cmd => ops.Add(cmd.op + " " + cmd.argChunk));
        string strSkill = player.GetString(MPlayer.KEY_AUTO_LEVEL_SKILL);
        Assert.Contains(strSkill, new[] { "skill_hex", "skill_fasttalk" });
        Assert.Equal(1, player.NSkillLevel(strSkill));
        Assert.Equal(new[] { "ADDXP 15", "PROGRESSSKILL " + strSkill + ",2,0,15,20" }, ops);
        ops.Clear();
        addxp.Execute(cmd => ops.Add(cmd.op + " " + cmd.argChunk));
        Assert.Equal(new[] { "ADDXP 15", "LEVELSKILL " + strSkill + ",2,15,10,20" }, ops);
        Assert.Equal(2, player.NSkillLevel(strSkill));
        Assert.Equal(10, player.xp);
        Assert.Empty(StandIn.exceptions);
    }
}
