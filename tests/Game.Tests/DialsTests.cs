using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestGame;

// The town safe's promptdials: two dials turned by the arrow keys and a dial's own button, submitted
// with Return; the chosen combination reaches the script's branch, though the script opened with the
// dials and said nothing before them.
public class DialsTests
{
    [Fact]
    public void TheSafesDialsTurnByKeysAndButtonsAndTheCombinationOpensIt()
    {
        TestGame.Boot();
        Until(AtTitle, 300);
        NewGameIn("town", meat: 0);
        Press(KeyCode.Space);

        ShootElement("safe");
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
