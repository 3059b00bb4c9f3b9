using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Galaxy.Api;
using UnityEngine;
using Xunit;
using static TestGame;

public class BundleTests
{
    // Boots to the title with an empty streaming assets folder, returning what was logged.
    static string BootWithNoBundles(Action atTitle = null)
    {
        var log = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(log);
        Environment.SetEnvironmentVariable("GAME_STREAMING_ASSETS_PATH", TestGame.FreshFolder() + "/streaming");
        // The bundles load once per process: a new one.
        typeof(AssetBundleManager).GetField("s_abm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        try
        {
            TestGame.Boot(false);
            Until(AtTitle, 300);
            atTitle?.Invoke();
        }
        finally
        {
            Console.SetOut(stdout);
            Environment.SetEnvironmentVariable("GAME_STREAMING_ASSETS_PATH", null);
        }
        return log.ToString();
    }

    [Fact]
    public void BootReportsTheMissingBundlesAndReachesTheTitleWithItsSigns()
    {
        string log = BootWithNoBundles();

        Assert.Contains("Warning: Tried to load asset bundle [core], but it wasn't found", log);
        Assert.Contains("Warning: Tried to load asset bundle [main_scene], but it wasn't found", log);
        // The house bundle belongs to a DLC the player doesn't own: skipped, not reported.
        Assert.DoesNotContain("[house]", log);
        Assert.False(DLC.FHasDlc("house"));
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

    [Fact]
    public void DlcInstalledWhileOnTheTitleReloadsTheDataAndReturnsToTheTitle()
    {
        string strGog = DlcIds.dlc[1].gog;
        string log = BootWithNoBundles(() =>
        {
            try
            {
                // The house DLC's data, and its purchase arriving while the title is up.
                StandIn.RegisterResource("game/house", () => new TextAsset(@"{ ""items"": { ""bt_house_key"": { ""name"": ""house key"", ""slot"": ""hat"" } } }"));
                Assert.Equal("house", DlcIds.dlc[1].name);
                DlcIds.dlc[1].gog = "1";
                GalaxyInstance.Apps().installed.Add(1);
                int cLoad = ModelManager.Instance.loadCount;
                Assert.Null(ModelManager.GetItem("bt_house_key"));

                StandIn.Frame();
                Assert.True(WestOfLoathing.instance.state_machine.IsState(ConfirmState.NAME));
                Assert.Equal("New stuff!", GameObject.Find("confirm_dialog(Clone)").GetComponent<ConfirmDialog>().titleText.text);
                GameObject.Find("yes").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Until(AtTitle, 100);

                Assert.NotNull(ModelManager.GetItem("bt_house_key"));       // the new content is in
                Assert.NotNull(ModelManager.GetWaa("title_screen"));        // and the rest reloaded
                Assert.True(ModelManager.Instance.loadCount > cLoad);
                Assert.False(DLC.FIsDlcChanged());                          // no second prompt
                Frames(10);
                Assert.True(AtTitle());
            }
            finally
            {
                DlcIds.dlc[1].gog = strGog;
                GalaxyInstance.Apps().installed.Clear();
                DLC.Refresh();
            }
        });

        // Owned now, but its bundle is missing: reported, and the DLC counts as not had.
        Assert.Contains("Warning: Tried to load asset bundle [house], but it wasn't found", log);
        Assert.Contains("DLC [house] is owned, but its data is missing", log);
        Assert.Empty(StandIn.exceptions);
    }
}
