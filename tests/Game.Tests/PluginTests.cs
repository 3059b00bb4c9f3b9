using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void GzippedSaveReadsBack()
    {
        TestGame.MainScene();

        string id = SavedGame.NewGame("Ann", "Oakley", "Ann Oakley", true, 5, "horse");
        Assert.NotNull(id);
        // The game writes saves plain; the reader takes gzip too, told apart by the gzip header.
        string path = SavedGame.strSavePath + "/" + id + ".json";
        byte[] plain = File.ReadAllBytes(path);
        using (var file = File.Create(path))
        using (var gz = new GZipStream(file, CompressionMode.Compress))
            gz.Write(plain, 0, plain.Length);

        MPlayer.instance.Clear();
        Assert.True(SavedGame.LoadFileNoTeleport(id));
        Assert.Equal("Ann Oakley", MPlayer.instance.name);
        Assert.Equal(2, MPlayer.instance.GetInt("gender", 0));
        Assert.Equal("horse", MPlayer.instance.GetString("favoriteanimal", null));
    }
}
