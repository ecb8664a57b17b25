/*
 * Walks each requested path recursively after expanding its environment variables. The resulting
 * SMFile entries are written as a single archive owned by "root" with no base path. The payload's
 * list uses the same key as SMPathInfoAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SMArchives;
using SMUtilities;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// Sends the files and folders under the paths given ({"paths": [...]}, environment variables
	/// expanded) as an archive; missing paths are skipped.
	/// </summary>
	public class SMCopyPathAction : Rock
	{
		private string[] _paths;

		public static int ClassRockID() { return 106; }
		public override int RockID() { return ClassRockID(); }

		public static SMCopyPathAction RockWithPayload(object payload)
		{
			try {
				// A missing key or a wrong type throws, which ends in the null return below.
				object[] paths = (object[])((Dictionary<string, object>)payload)[SMPathInfoAction.SMPathInfoActionPathsKey];
				return new SMCopyPathAction { _paths = Array.ConvertAll(paths, p => (string)p) };
			} catch (Exception e) {
				SMLogging.Log("Failed to deserialize CopyPath action: {0}", e);
				return null;
			}
		}

		public override long SendResultOnStream(object stream)
		{
			var files = new List<SMFile>();
			foreach (string path in _paths)
				_AddPath(Environment.ExpandEnvironmentVariables(path), files);
			return new ArchiveWriter(stream, "root", null, "lite", null, true).Write(files);
		}

		/// <summary>
		/// Each entry is added before its children, so folders come before their contents. A path
		/// for which FileForOnDiskFile gives null is dropped, along with everything under it. A
		/// folder that can't be listed stays in the list without its contents.
		/// </summary>
		private static void _AddPath(string path, List<SMFile> files)
		{
			SMFile file = SMFileSystemFile.FileForOnDiskFile(path);
			if (file == null)
				return;
			files.Add(file);
			if (file.IsDirectory()) {
				try {
					foreach (string entry in Directory.GetFileSystemEntries(path))
						_AddPath(entry, files);
				} catch (Exception e) {
					SMLogging.Log("Can't list {0}: {1}", path, e.Message);
				}
			}
		}
	}
}
