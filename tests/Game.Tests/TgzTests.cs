/*
 * Builds a small gzip-compressed tar in memory, checks that Tgz.Untgz unpacks its file with the
 * right contents, then checks that non-gzip bytes and a truncated archive both return false.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class TgzTests
{
    static byte[] MakeTgz()
    {
        var ms = new MemoryStream();
        // Passing true leaves ms open after gz is disposed, and the using blocks must end before
        // ToArray so the gzip trailer is flushed.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
        using (var tar = new TarWriter(gz))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "bundles/"));
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "bundles/house.txt")
                { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("house data")) });
        }
        return ms.ToArray();
    }

    [Fact]
    public void UntgzUnpacksAGzipTarAndRefusesADamagedOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tgz-" + Path.GetRandomFileName());
        byte[] tgz = MakeTgz();
        Assert.True(Tgz.Untgz(tgz, dir));
        Assert.Equal("house data", File.ReadAllText(Path.Combine(dir, "bundles", "house.txt")));

        // Not gzip at all, and a gzip whose tar is cut short: both answer false, nothing thrown.
        string dirBad = Path.Combine(Path.GetTempPath(), "tgz-" + Path.GetRandomFileName());
        Assert.False(Tgz.Untgz(Encoding.UTF8.GetBytes("not a tgz"), dirBad));
        // Keeping only the first half of the bytes cuts both the gzip stream and the tar inside it
        // short.
        Assert.False(Tgz.Untgz(tgz[..(tgz.Length / 2)], dirBad));
        Directory.Delete(dir, true);
        // The failed calls may or may not have created dirBad, so it is deleted only if it exists.
        if (Directory.Exists(dirBad)) Directory.Delete(dirBad, true);
    }
}
