using System.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

// Fights started by a script in the first area, played with the combat keys and clicks.
public class CombatTests
{
    static CombatManager Cm => CombatManager.instance;

    static void ClickTile(int gridpos) => ShootElement("grid_" + gridpos);

    // The player's turn: the action buttons take input.
    static bool PlayerTurn() => Cm != null && CombatActionButton.selected != null && Cm.playerActionGroup.interactable;

    // Waits out the turn just taken, to the player's next one or the end screen.
    static void NextTurn()
    {
        Until(() => !PlayerTurn());
        Until(() => PlayerTurn() || Cm.endCombat.activeSelf);
    }

    static int Hp(int gridpos) => Cm.ActorAtGridPosition(gridpos).hp;

    // A new character in the first area (the class already chosen), then a fight started by a script.
    static void Fight(string strScript, string strState, string strData = null, float combatSpeed = 1)
    {
        TestGame.Boot();
        Until(AtTitle);
        WestOfLoathing.instance.StartGameplay(SavedGame.NewGame("Bob", "Earp", "Bob Earp", false, 100, null));
        MPlayer.instance.SetString(MPlayer.KEY_CLASS_STAT, "muscle");
        Until(() => Waa.instance.waaid == "homestead" && Settled());
        if (strData != null) ModelManager.Instance.Parse(strData);
        MPlayer.instance.combatSpeed = combatSpeed;
        new ScriptContext(strScript, strState, MPlayer.instance, Waa.instance.waa, null, false).Run();
        Until(PlayerTurn);
    }

    [Fact]
    public void AFightIsWonWithTheItemASkillAndAttacksThenTheWinScriptRuns()
    {
        Fight("c_bandits", "fight", combatSpeed: 2);
        Assert.Equal("c_desert", Waa.instance.waaid);
        Assert.Equal(2, ClockState.Rdt(ClockState.Clock.World));   // the combat speed option
        Assert.Equal(2, SoundPlayer.instance.audioRate);
        Assert.Equal("bandit: 6 hp", Cm.targetDescriptionText.text);

        Press(KeyCode.S);                       // down to the items: the dynamite
        Assert.Equal("Blows up every foe for 3.", Cm.actionDescriptionText.text);
        Press(KeyCode.Return);
        NextTurn();
        Assert.Equal(new[] { 3, 5, 8 }, new[] { Hp(13), Hp(14), Hp(5) });   // both bandits shot back
        Assert.Equal(0, Cm.itemActionGrid.actionCount);                      // used up
        Assert.Equal(0.5f, Waa.instance.GetComponentsInChildren<HPBar>().Single(b => b.actor == Cm.ActorAtGridPosition(13)).fillTransform.localScale.x);

        Press(KeyCode.D);                       // right, from the punch to the row shot
        Click(Cm.doItButton.gameObject);
        NextTurn();
        Assert.Equal(new[] { 1, 3, 4 }, new[] { Hp(13), Hp(14), Hp(5) });

        Press(KeyCode.A);                       // back to the punch
        Press(KeyCode.Return);
        NextTurn();
        Assert.True(Cm.ActorAtGridPosition(13).isCorpse);
        Assert.Contains("bandit falls.", CombatLog.instance.contentParent.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text));
        Assert.Equal("bandit: -3 hp\n(a corpse)", Cm.targetDescriptionText.text);
        Press(KeyCode.RightArrow);              // the next tile: the boss
        Assert.Equal("bandit boss: 3 hp", Cm.targetDescriptionText.text);
        Press(KeyCode.Return);
        NextTurn();
        Assert.True(Cm.endCombatWin.activeInHierarchy);

        Frames(40);
        Press(KeyCode.Space);                   // any key leaves the end screen
        Until(() => WestOfLoathing.instance.state_machine.HasState(GameplayState.NAME) && !WestOfLoathing.instance.state_machine.HasState(CombatState.NAME)
            && Waa.instance.waaid == "homestead" && Settled());
        Assert.Equal(1, MPlayer.instance.GetInt("c_bandits_beaten"));
        Assert.Equal(1, ClockState.Rdt(ClockState.Clock.World));
        Assert.Null(CombatManager.instance);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void AFoePunchedToExactlyZeroHpReadsZeroHp()
    {
        Fight("t_zero", "start", @"{""scripts"": {""t_zero"": {""start"": [[""initfight""], [""addcombatant"", ""13,bandit""], [""addcombatant"", ""14,bandit""],
            [""addcombatantproperty"", ""13,maxhp,4""], [""startfight""]]}}}");
        Press(KeyCode.Return);                  // the punch: 4 of its 4 hp
        NextTurn();
        Assert.Equal("bandit: 0 hp\n(a corpse)", Cm.targetDescriptionText.text);
        Assert.Empty(StandIn.exceptions);
    }

    // The enemies move first: a row shot at the player, a pick of the lowest hp, a ranged shot at the
    // player; then the player's row shot at the boss's row.
    const string RULES = @"{
      ""actors"": {
        ""t_dummy"": {""name"": ""dummy"", ""animate"": 1, ""maxhp"": 10},
        ""t_rower"": {""name"": ""rower"", ""animate"": 1, ""maxhp"": 10, ""speed"": 5, ""ai"": ""t_row_ai""},
        ""t_picker"": {""name"": ""picker"", ""animate"": 1, ""maxhp"": 10, ""ai"": ""t_pick_ai""},
        ""t_shooter"": {""name"": ""shooter"", ""animate"": 1, ""maxhp"": 10, ""ai"": ""t_shoot_ai""}},
      ""scripts"": {
        ""t_row_ai"": {""start"": [[""target"", ""player""], [""target"", ""targetsrow""], [""loopovertargets"", ""hit""]], ""hit"": [[""damagetarget"", ""1""]]},
        ""t_pick_ai"": {""start"": [[""target"", ""lowesthp""], [""damagetarget"", ""2""]]},
        ""t_shoot_ai"": {""start"": [[""target"", ""player""], [""damagetarget"", ""3,physical,ranged""]]},
        ""t_fight"": {""start"": [[""initfight""], [""addcombatant"", ""3,t_dummy""], [""addcombatant"", ""6,t_dummy""], [""addcombatant"", ""9,t_dummy""],
          [""addcombatantproperty"", ""9,corpse,1""], [""addcombatantproperty"", ""9,maxhp,1""],
          [""addcombatant"", ""10,t_rower""], [""addcombatant"", ""13,t_picker""], [""addcombatant"", ""14,t_shooter""], [""startfight""]]}}}";

    [Fact]
    public void TargetsRowTakesTheTargetsRowOnEitherSideAndDeadOrCoveredTargetsAreSkipped()
    {
        Fight("t_fight", "start", RULES);
        Assert.Equal(11, Hp(5));                // the row shot: 6, 5 and 4, not 3 of the row above
        Assert.Equal(10, Hp(3));
        Assert.Equal(1, Hp(9));                 // lowest hp: the dead one is passed over...
        Assert.Equal(10 - 1 - 2 - 3, Hp(6));    // ...for the row's dummy, which also covers the player from the ranged shot

        Click(Cm.skillActionGrid.actionParent.GetChild(1).gameObject);   // the row shot
        ClickTile(14);
        Press(KeyCode.Return);
        NextTurn();
        Assert.Equal(new[] { 10, 8, 8 }, new[] { Hp(10), Hp(13), Hp(14) });   // 13, 14 and 15; the rower's row is spared
        Assert.Empty(StandIn.exceptions);
    }
}
