// Stand-in for Unity.IO.Compression (the gzip plug-in): GZipStream and CompressionMode, handing on to System.IO.Compression.
using System.IO;

namespace Unity.IO.Compression
{
	public enum CompressionMode { Decompress, Compress }

	public class GZipStream : System.IO.Compression.GZipStream
	{
		public GZipStream(Stream stream, CompressionMode mode)
			: base(stream, (System.IO.Compression.CompressionMode)mode) { }
	}
}
