// Stand-in for the maker's Crc32 helper: the real CRC-32 of a file's bytes, computed by System.IO.Hashing.
using System.IO;

namespace EPiServer.BaseLibrary.IO
{
	public static class Crc32
	{
		public static long GetCrc32(FileInfo file)
		{
			var crc = new System.IO.Hashing.Crc32();
			using (FileStream stream = file.OpenRead())
				crc.Append(stream);
			return crc.GetCurrentHashAsUInt32();
		}
	}
}
