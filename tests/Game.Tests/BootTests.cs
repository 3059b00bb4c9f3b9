using System.Linq;
using UnityEngine;
using Xunit;

public class BootTests
{
    static bool AtTitle() =>
        WestOfLoathing.instance != null && WestOfLoathing.instance.state_machine.IsState(TitleStateWaa.NAME)
        && Waa.instance != null && Waa.instance.isLoaded && !Waa.instance.isLoadingOrGoingToLoad;

    [Fact]
    public void BootReachesTheTitleScreenWithItsSigns()
    {
        TestGame.Boot();
        for (int i = 0; i < 300 && !AtTitle(); i++) StandIn.Frame();

        Assert.True(AtTitle());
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
