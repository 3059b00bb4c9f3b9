/*
 * Checks two game services without booting the game: no DLC reads as owned through the platform,
 * directly or through the hasdlc script expression, and the text loader returns game data or null
 * for a missing path.
 */
using UnityEngine;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void NoDlcIsOwnedThroughThePlatform()
    {
        // Reset first, since neither fact loads a scene.
        StandIn.Reset();
        Platform.OnStart();
        Assert.True(Platform.isGalaxyAvailable);
        DLC.Refresh();
        foreach (DlcIds.Dlc dlc in DlcIds.dlc)
            Assert.False(DLC.FHasDlc(dlc.name), dlc.name);
        // Scripts ask through hasdlc; pumping the platform changes nothing.
        Assert.Equal(0, MExpression.Evaluate("hasdlc(house)"));
        Platform.OnUpdate();
        Assert.False(DLC.FIsDlcChanged());
        Platform.OnShutdown();
    }

    [Fact]
    public void TextLoaderFindsGameDataAndAnswersNullForMissing()
    {
        StandIn.Reset();
        // Path and extension go in separately; the text must open with a brace, as a JSON object
        // does.
        TextAsset ta = TextLoader.Load("game/data", ".json");
        Assert.NotNull(ta);
        Assert.StartsWith("{", ta.text.TrimStart());
        // Neither Resources nor a bundle has it: null, from both.
        Assert.Null(TextLoader.LoadIfPresent("game/hell", ".json"));
        Assert.Null(TextLoader.Load("game/hell", ".json"));
    }
}
