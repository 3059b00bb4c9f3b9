using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

// World objects: shots at what the game makes shootable, a queued element move run to its end.
public class WorldTests
{
    static void ToTitle(bool fFresh = true)
    {
        TestGame.Boot(fFresh);
        Until(AtTitle);
        StandIn.Frame();    // the signs' Start
    }

    // From the title, a new game teleported into the area, its title card (if any) dismissed.
    static void EnterArea(string strWaa)
    {
        NewGameIn(strWaa);
        if (TopTitlePopup.instance.isTriggered)
        {
            Press(KeyCode.Space);
        }
    }

    // The main camera's ray through the shootable's local point, as a click there would cast it.
    static void ShootAt(Shootable shootable, Vector2 posLocal)
    {
        var cam = Camera.main;
        Shootable.ShootAt(cam.ScreenPointToRay(cam.WorldToScreenPoint(shootable.transform.TransformPoint(posLocal))));
    }

    [Fact]
    public void ATitleSignIsHitInsideItsOutlineOnly()
    {
        ToTitle();
        var hits = new List<string>();
        Action<string> onHit = hits.Add;
        SignSwing.onHit += onHit;
        try
        {
            var sign = Waa.instance.GetComponentsInChildren<SignSwing>().First(s => s.uiName == "options").GetComponent<Shootable>();
            ShootAt(sign, new Vector2(0, 45));       // just above the top edge (y 40)
            ShootAt(sign, new Vector2(-105, 0));     // just left of it
            Assert.Empty(hits);
            ShootAt(sign, new Vector2(95, 35));      // just inside a corner
            Assert.Equal(new[] { "options" }, hits);
        }
        finally { SignSwing.onHit -= onHit; }
        Until(() => Machine.IsState(OptionsState.NAME));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void ASpriteElementIsShotOnItsTrianglesAndThePlayerWalksOverToUseIt()
    {
        ToTitle();
        // An element drawn with a sprite (the map's icon art) gets its sprite's triangles to be shot on.
        ModelManager.Instance.Parse(@"{ ""waas"": { ""v_range"": { ""width"": 1, ""startxy"": ""100,60"", ""elements"": {
                ""v_target"": { ""x"": 300, ""z"": 60, ""asset"": ""map_icon"", ""width"": 20, ""height"": 20, ""script"": ""v_target"" },
                ""v_door"": { ""x"": 200, ""z"": 60, ""script"": ""v_target"" } } } },
            ""scripts"": { ""v_target"": { ""start"": [ [""addflag"", ""v_used""] ] } } }");
        EnterArea("v_range");
        var shootable = Waa.instance.ElementForId("v_target").GetComponentInChildren<Shootable>();
        Assert.Equal(1f, Waa.instance.ElementForId("v_door").width);     // no art, no width: one unit wide wherever it stands
        Bounds bounds = shootable.localBounds;

        ShootAt(shootable, bounds.max + Vector3.right);
        for (int i = 0; i < 120; i++) StandIn.Frame();
        Assert.Equal(0, MPlayer.instance.GetInt("v_used", 0));

        ShootAt(shootable, bounds.center);       // on the edge its two triangles share
        Until(() => MPlayer.instance.GetInt("v_used", 0) == 1);
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void AQueuedElementMoveRunsToItsEndBeforeTheNextQueuedLine()
    {
        ToTitle();
        ModelManager.Instance.Parse(@"{ ""scripts"": { ""v_move"": { ""start"": [
            [""queue""], [""moveelement"", ""crate,1000,60""], [""queue""], [""addflag"", ""v_moved""] ] } } }");
        EnterArea("town");
        var crate = Waa.instance.ElementForId("crate");
        Vector3 posStart = crate.transform.position;

        new ScriptContext("v_move", MPlayer.instance).Run();
        Vector3? posAtFlag = null;
        var aryX = new List<float>();
        Until(() => {
            aryX.Add(crate.transform.position.x);
            if (posAtFlag == null && MPlayer.instance.GetInt("v_moved", 0) == 1) posAtFlag = crate.transform.position;
            return !ScriptQueue.hasQueue;
        });
        // 100 units at the default 100 a second, a step a frame; the flag only once it arrived.
        Assert.Equal(new Vector3(1000, posStart.y, 90), crate.transform.position);
        Assert.Equal(crate.transform.position, posAtFlag);
        Assert.True(aryX.Count(x => x > posStart.x && x < 1000) > 30);
        Assert.False(crate.GetComponentInChildren<BodyBuilder>().FAnimatorBool("walk"));
        Assert.Empty(StandIn.exceptions);
    }

    static void Click(string strName) =>
        UI.uiParent.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == strName).OnPointerClick(null);

    [Fact]
    public void TheDeleteSavesPanelCancelsOrMovesTheSavesAsideAndReturnsToTheTitle()
    {
        ToTitle();
        SavedGame.NewGame("Ada", "Smith", "Ada Smith", true, 100, null);
        ToTitle(false);     // started again with a save
        Assert.Contains("continue", Waa.instance.GetComponentsInChildren<SignSwing>().Select(s => s.uiName));

        // Both shifts and D are a dev key, and dev keys are off in this build.
        StandIn.SetKey(KeyCode.LeftShift, true);
        StandIn.SetKey(KeyCode.RightShift, true);
        StandIn.Frame();
        StandIn.SetKey(KeyCode.D, true);
        StandIn.Frame();
        foreach (var key in new[] { KeyCode.D, KeyCode.LeftShift, KeyCode.RightShift }) StandIn.SetKey(key, false);
        Assert.False(Machine.HasState(DeleteSavesState.NAME));

        // What the debug overlay pushes on those keys.
        Machine.Push(new DeleteSavesState());
        StandIn.Frame();
        Click("cancel");
        Click("close");
        Assert.True(Machine.IsState(TitleStateWaa.NAME));
        Assert.Equal(1, SavedGame.saveCount);

        Machine.Push(new DeleteSavesState());
        StandIn.Frame();
        Click("delete");
        Assert.Equal(0, SavedGame.saveCount);
        var strMoved = Assert.Single(System.IO.Directory.GetFiles(Application.persistentDataPath, "save*.json", System.IO.SearchOption.AllDirectories));
        Assert.StartsWith("saves_", System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(strMoved)));
        Click("close");
        // The title, entered again, reloads without its continue sign.
        Until(() => Machine.IsState(TitleStateWaa.NAME) && Waa.instance.isLoaded
            && Waa.instance.GetComponentsInChildren<SignSwing>().Select(s => s.uiName).SequenceEqual(new[] { "new_game", "options", "quit" }));
        Assert.Empty(StandIn.exceptions);
    }
}
