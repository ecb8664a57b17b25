using System.IO;

namespace SMUtilities
{
	public static class FileSizer
	{
		/// <summary>
		/// A file's length, or the total of the files under a folder; what can't be read counts 0.
		/// </summary>
		public static long SizeForPath(string path)
		{
			if (File.Exists(path))
				return new FileInfo(path).Length;
			long size = 0;
			try {
				foreach (string file in Directory.GetFiles(path))
					size += SizeForPath(file);
				foreach (string directory in Directory.GetDirectories(path))
					size += SizeForPath(directory);
			} catch (System.Exception e) {
				SMLogging.Log("Can't size {0}: {1}", path, e.Message);
			}
			return size;
		}
	}
}
