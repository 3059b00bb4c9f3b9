/*
 * Unpacks a gzip-compressed tar archive held in memory into strPath, returning false instead of
 * throwing on any error.
 */
using System;
using System.IO;
using Unity.IO.Compression;
using tar_cs;

public class Tgz
{
    public static bool Untgz(byte[] aBIn, string strPath)
    {
        try
        {
            using (MemoryStream baseStream = new MemoryStream(aBIn))
            {
                using (GZipStream gzipStream = new GZipStream(baseStream, CompressionMode.Decompress))
                {
                    // The tar reader pulls decompressed bytes straight from the gzip stream.
                    new TarReader(gzipStream).ReadToEnd(strPath);
                }
            }
            return true;
        }
        catch (Exception)
        {
        }
        // Any exception ends here as false, and its details are discarded.
        return false;
    }
}
