using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Slips that gave wrong results, each seen through the game's own classes.
public class FaultTests
{
    static Dictionary<string, string> Data(params string[] kv)
    {
        var d = new Dictionary<string, string>();
        for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
        return d;
    }

    [Fact]
    public void MaxSavesIsTheConfiguredLimit()
    {
        StandIn.Reset();
        var wol = new GameObject("game", typeof(WestOfLoathing)).GetComponent<WestOfLoathing>();
        // TitleStateWaa refuses a new character once saveCount reaches MAX_SAVES (0 = no limit).
        Assert.Equal(wol.maxSavedGames, WestOfLoathing.MAX_SAVES);
        Assert.Equal(23, WestOfLoathing.MAX_SAVES);
    }

    [Fact]
    public void MissingDataKeysReadAsDefaults()
    {
        StandIn.Reset();
        // An element with no "x" key stands at x 0 (MData.GetInt's default).
        var el = new GameObject("rock", typeof(Element)).GetComponent<Element>();
        el.FInit(new MWaa.MElement("rock", Data("z", "10", "condition", "0"), "town"));
        Assert.Equal(new Vector3(0, 0, 15), el.transform.position);

        // A portrait whose data has no "alpha" key is opaque.
        var go = new GameObject("portrait", typeof(RectTransform));
        var pb = go.AddComponent<PortraitBuilder>();
        pb.parts = new PortraitBuilder.Part[0];
        pb.root = (RectTransform)go.transform;
        var face = new GameObject("face", typeof(Image)).GetComponent<Image>();
        face.transform.SetParent(go.transform, false);
        pb.ConfigureFromData(new MWaa.MElement("npc", Data(), "town"));
        Assert.Equal(1f, face.color.a);
    }

    [Fact]
    public void BeamWithoutFadeKeysShows()
    {
        StandIn.Reset();
        // Built as Projectile/BodyBuilder build a beam emitter from its particle data.
        var go = new GameObject("zap", typeof(BeamEmitter2), typeof(DepthSortingElement));
        var beam = go.GetComponent<BeamEmitter2>();
        beam.Init(new MParticleSystem("zap", Data("beam", "1", "spriteNames", "spark", "speed", "0")));
        beam.endPosition = new Vector3(100, 0, 0);
        for (int i = 0; i < 3; i++) StandIn.Frame();
        var chunks = go.GetComponentsInChildren<SpriteRenderer>();
        Assert.NotEmpty(chunks);
        Assert.All(chunks, c => Assert.True(c.color.a > 0.5f, "chunk alpha " + c.color.a));
    }

    [Fact]
    public void ProjectileTumbleKeepsFractionsOfATurn()
    {
        StandIn.Reset();
        var proj = Projectile.Create(new MProjectile("axe", Data("tumble", "180")));
        Assert.Equal(0.5f, proj.tumbleRate);
    }

    [Fact]
    public void PaleHoofprintKeepsItsBaseAlpha()
    {
        StandIn.Reset();
        var go = new GameObject("print", typeof(Image));
        go.GetComponent<Image>().color = new Color(1, 1, 1, 0.5f);
        go.AddComponent<HoofprintPale>();
        StandIn.Frame();
        // Before its first pale flicker the print shows its own alpha.
        Assert.Equal(0.5f, go.GetComponent<Image>().color.a, 3);
    }

    [Fact]
    public void CloudsAreLaidOutAcrossTheirRange()
    {
        StandIn.Reset();
        var cs = new GameObject("sky", typeof(CloudSystem)).GetComponent<CloudSystem>();
        cs.spritesSmall = new Sprite[0];
        cs.spritesLarge = new Sprite[0];
        // Waa gives the band from one screen left of 0.
        cs.Init(-1024f, 1024f);
        var xs = Enumerable.Range(0, cs.transform.childCount).Select(i => cs.transform.GetChild(i).position.x).ToList();
        Assert.Equal(10, xs.Count);
        Assert.Equal(-1024f + 102.4f, xs.Min(), 2);
        Assert.Equal(1024f - 102.4f, xs.Max(), 2);
    }

    [Fact]
    public void ATransitionAddedBeforeAnyStateBelongsToState0()
    {
        var mre = new MRegEx();
        mre.AddTransition('a', MRegEx.NO_GROUP, MRegEx.ID_SUCCEED);
        Assert.True(mre.FTryMatch("a", (ch, nGroup) => { }));
    }

    [Fact]
    public void SpotlightIsBuiltOnceTheWorldCameraIsThere()
    {
        TestGame.Boot();
        var go = new GameObject("spot", typeof(MeshFilter), typeof(ScreenSpaceSpotlight));
        go.GetComponent<ScreenSpaceSpotlight>().radiusX = 0.2f;
        StandIn.Frame();
        Assert.Null(UpRender.worldCamera);
        TestGame.Until(TestGame.AtTitle, 300);
        StandIn.Frame();
        Assert.Equal(12, go.GetComponent<MeshFilter>().mesh.vertices.Length);
    }

    [Fact]
    public void ResetNightmodeArgumentOutlastsTheSavedPermaflags()
    {
        StandIn.Reset();
        TestGame.FreshFolder();
        SavedGame.EnsureProperSavePath();
        // An earlier session saved night mode on.
        MPlayer.instance.nightmodeEnabled = true;
        MPlayer.instance.nightmodeLevel = 0.8f;
        Assert.True(SavedGame.SavePermaflags());

        // The game reads the process's command line; the test host's can only be set this way.
        var fArgs = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
        object argsSaved = fArgs.GetValue(null);
        fArgs.SetValue(null, new[] { "game", "--reset-nightmode" });
        try
        {
            var permaflagsBefore = MPlayer.instance.permaflags;
            TestGame.Boot(false);
            // Boot until the saved permaflags are loaded, then one more step.
            for (int i = 0; i < 300 && ReferenceEquals(MPlayer.instance.permaflags, permaflagsBefore); i++)
                StandIn.Frame();
            Assert.NotSame(permaflagsBefore, MPlayer.instance.permaflags);
            StandIn.Frame();
        }
        finally
        {
            fArgs.SetValue(null, argsSaved);
        }
        Assert.False(MPlayer.instance.nightmodeEnabled);
        Assert.Equal(0.5f, MPlayer.instance.nightmodeLevel);
    }
}
