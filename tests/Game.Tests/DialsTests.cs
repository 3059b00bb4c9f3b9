using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The town safe's promptdials: two dials turned by the arrow keys and a dial's own button, submitted
// with Return; the chosen combination reaches the script's branch, though the script opened with the
// dials and said nothing before them.
public class DialsTests
{
    static void Press(KeyCode key)
    {
        StandIn.SetKey(key, true);
        StandIn.Frame();
        StandIn.SetKey(key, false);
        StandIn.Frame();
    }

    static string[] Lines(Component c) =>
        c.GetComponentsInChildren<Text>().Select(t => t.text).Where(s => !string.IsNullOrEmpty(s)).ToArray();

    [Fact]
    public void TheSafesDialsTurnByKeysAndButtonsAndTheCombinationOpensIt()
    {
        TestGame.Boot();
        for (int i = 0; i < 300 && !(WestOfLoathing.instance != null && WestOfLoathing.instance.state_machine.IsState(TitleStateWaa.NAME) && Waa.instance.isLoaded); i++) StandIn.Frame();
        WestOfLoathing.instance.StartGameplay(SavedGame.NewGame("Ada", "Smith", "Ada Smith", true, 0, null));
        Waa.TeleportToWaa("town");
        for (int i = 0; i < 300 && (Waa.instance.waaid != "town" || Waa.instance.isLoadingOrGoingToLoad || FadeState.isFading); i++) StandIn.Frame();
        Press(KeyCode.Space);

        Waa.instance.ElementForId("safe").GetComponentInChildren<Shootable>().FakeOnShoot();
        Dials dials = null;
        for (int i = 0; i < 400 && (dials = UI.instance.GetComponentInChildren<Dials>()) == null; i++) StandIn.Frame();
        Assert.Equal(new[] { "A safe with two dials. Someone scratched 3-1 on its side.", "0", "0", "OK" }, Lines(dials));

        Press(KeyCode.DownArrow);                                   // the first dial wraps from 0 to 3
        Press(KeyCode.RightArrow);
        dials.GetComponentsInChildren<Dial>()[1].transform.Find("dial_up").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(new[] { "A safe with two dials. Someone scratched 3-1 on its side.", "3", "1", "OK" }, Lines(dials));

        Press(KeyCode.Return);
        Assert.Null(UI.instance.GetComponentInChildren<Dials>());
        Assert.False(Controls.allowPromptKeys);
        Assert.Contains("You try 31. Click: the safe swings open.", Lines(Dialog.instance));
        Assert.Equal(1, MPlayer.instance.GetInt("town_safe_open", 0));
        Assert.Equal(25, MPlayer.instance.meat);
        Assert.Empty(StandIn.exceptions);
    }
}
