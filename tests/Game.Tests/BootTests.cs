using System.Linq;
using UnityEngine;
using Xunit;
using static TestGame;

public class BootTests
{
    [Fact]
    public void BootReachesTheTitleScreenWithItsSigns()
    {
        TestGame.Boot();
        Until(AtTitle, 300);

        Assert.Empty(StandIn.exceptions);
        Assert.Null(GameObject.Find("Bootstraps"));                      // startup done, boot scene gone
        Assert.NotNull(GameObject.Find("input_manager(Clone)"));
        Assert.False(KeyMapping.current.isNull);                         // key mappings from the data
        Assert.Equal("title_screen", Waa.instance.waaid);
        Assert.NotNull(UI.instance.GetComponentInChildren<TitleScreenUI>());
        var signs = Waa.instance.GetComponentsInChildren<SignSwing>().Select(s => s.uiName);
        Assert.Equal(new[] { "new_game", "options", "quit" }, signs);
        var labels = Waa.instance.GetComponentsInChildren<TextMesh>().Select(t => t.text);
        Assert.Equal(new[] { "New Game", "Options", "Quit" }, labels);
    }
}
