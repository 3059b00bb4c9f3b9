// Stand-in for tar_cs (the tar plug-in): TarReader unpacks a tar stream into a folder, handing on to System.Formats.Tar.
using System.IO;
using System.Formats.Tar;

namespace tar_cs
{
	public class TarReader
	{
		readonly Stream stream;

		public TarReader(Stream tarredData) { stream = tarredData; }

		// Writes every entry under destDirectory (made if missing), overwriting files already there.
		public void ReadToEnd(string destDirectory)
		{
			Directory.CreateDirectory(destDirectory);
			TarFile.ExtractToDirectory(stream, destDirectory, overwriteFiles: true);
		}
	}
}
