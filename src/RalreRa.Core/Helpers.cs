/*
 * Reads a whole file while letting other handles keep it open for writing.
 */
using System.IO;

namespace RalreRa.Core.Helpers
{
	public static class FileHelpers
	{
		public static byte[] ReadAllBytesShared(string path)
		{
			using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var memory = new MemoryStream())
			{
				file.CopyTo(memory);
				return memory.ToArray();
			}
		}
	}
}
