using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

// Map travel: the frontier map (M) from a new game's homestead, the horse's path around the
// ridge, the camp a wander ends at, and the path finder under them.
public class MapTests
{
    static MapScroll Map => UI.instance.GetComponentInChildren<MapScroll>();

    // The map opened by its key, its icons placed.
    static void OpenMap()
    {
        Press(KeyCode.M, cAfter: 0);
        Until(() => Map != null && Map.GetComponentInChildren<MapIcon>() != null, 1500);
        StandIn.Frame();
    }

    [Fact]
    public void PickingTownWalksTheHorseAroundTheRidgeAndArrivesThere()
    {
        NewGame();
        OpenMap();
        var aryIcon = Map.GetComponentsInChildren<MapIcon>(true);
        Assert.Equal(new[] { "homestead", "town" }, aryIcon.Where(m => m.gameObject.activeSelf).Select(m => m.name));
        Assert.False(aryIcon.First(m => m.name == "mesa").gameObject.activeSelf);   // locked until mapunlock

        ClickButton("town");
        var aryPrint = new List<Vector2>();
        for (int i = 0; i < 1500 && Map != null; i++) {
            StandIn.Frame();
            if (Map != null) aryPrint.AddRange(Map.GetComponentsInChildren<Hoofprint>().Select(h => (Vector2)h.transform.localPosition));
        }
        // The ridge is x 450..550, y 112..512 in map space: the prints pass below it, never on it
        // (a print steps a little to the side of the path, which keeps 1 off the ridge).
        Assert.Contains(aryPrint, p => p.x > 450 && p.x < 550);
        Assert.DoesNotContain(aryPrint, p => p.x > 450 && p.x < 550 && p.y > 114);
        Until(() => InArea("town"), 1500);
        Assert.Equal("town", MPlayer.instance.GetString("travelto"));
        Assert.Empty(StandIn.exceptions);
    }

    [Fact]
    public void ThePathFinderGoesAroundABoxAndGivesNullWhenTheWayIsClosed()
    {
        PathFindMap.SetObstacles(new List<PathFindMap.Obstacle> { Box(40, 0, 60, 90) });
        var aryPos = PathFindMap.AryposFindPath(new Vector2(0, 50), new Vector2(100, 50));
        Assert.Equal(new[] { new Vector2(0, 50), new Vector2(39, 91), new Vector2(61, 91), new Vector2(100, 50) }, aryPos);

        // A goal inside a box, and one walled in by four boxes.
        Assert.Null(PathFindMap.AryposFindPath(new Vector2(0, 50), new Vector2(50, 50)));
        PathFindMap.SetObstacles(new List<PathFindMap.Obstacle> { Box(40, 40, 60, 45), Box(40, 55, 60, 60), Box(40, 40, 45, 60), Box(55, 40, 60, 60) });
        Assert.Null(PathFindMap.AryposFindPath(new Vector2(0, 50), new Vector2(50, 50)));
        PathFindMap.SetObstacles(new List<PathFindMap.Obstacle>());
    }

    static PathFindMap.Obstacle Box(float x0, float y0, float x1, float y1) =>
        new PathFindMap.Obstacle { min = new Vector2(x0, y0), max = new Vector2(x1, y1) };

    [Fact]
    public void TheCampAWanderEndsAtIsWhereTheMapShowsItAfterALoad()
    {
        NewGame();
        OpenMap();
        ClickButton("wander");
        Vector3 posCamp = Vector3.zero;
        for (int i = 0; i < 1500 && Map != null; i++) {
            var micon = Map.GetComponentsInChildren<MapIcon>().FirstOrDefault(m => m.name == "camp");
            if (micon != null) posCamp = micon.transform.localPosition;
            StandIn.Frame();
        }
        Until(() => InArea("camp"), 1500);
        Assert.NotEqual(Vector3.zero, posCamp);

        // The arrival saved the game; it is loaded from the title.
        string strSave = MPlayer.instance.permaflags.GetString("LAST_SAVED", null);
        WestOfLoathing.instance.ReturnToTitle();
        Until(() => Machine.IsState(TitleStateWaa.NAME) && !Waa.instance.isLoadingOrGoingToLoad, 1500);
        WestOfLoathing.instance.StartGameplay(strSave);
        Until(() => InArea("camp"), 1500);
        OpenMap();
        var miconLoaded = Map.GetComponentsInChildren<MapIcon>().First(m => m.name == "camp");
        Assert.Equal(posCamp, miconLoaded.transform.localPosition);
        Assert.Empty(StandIn.exceptions);
    }
}
