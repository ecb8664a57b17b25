using System;
using System.IO;
using SMUtilities;

namespace SMArchives
{
	/// <summary>
	/// A file or folder on disk, under the archive URL given.
	/// </summary>
	public class SMFileSystemFile : SMFile
	{
		private string _path;
		private FileStream _stream;

		/// <summary>
		/// Throws FileNotFoundException when nothing is at path.
		/// </summary>
		public SMFileSystemFile(string path, string archiveURL)
		{
			_path = path;
			bool isDirectory = Directory.Exists(path);
			if (!isDirectory && !File.Exists(path))
				throw new FileNotFoundException("No file at " + path, path);

			FileSystemInfo info = isDirectory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			fileAttr.Add(ArchiveURLKey, archiveURL);
			fileAttr.Add(NameKey, info.Name);
			fileAttr.Add(IsDirectoryKey, isDirectory);
			fileAttr.Add(LengthKey, isDirectory ? 0L : ((FileInfo)info).Length);
			fileAttr.Add(ModTimeKey, Others.UnixEpochDateForDateTime(info.LastWriteTime));
		}

		/// <summary>
		/// The file under its x-migration URL (system files, the path with its drive colon dropped),
		/// or null when it can't be read.
		/// </summary>
		public static SMFileSystemFile FileForOnDiskFile(string path)
		{
			try {
				string archivePath = path.Replace('\\', '/').Replace(":", "").TrimStart('/');
				return new SMFileSystemFile(path, EncodedArchiveURLString(null, new string[] { "system", "files" }, archivePath));
			} catch (Exception e) {
				SMLogging.Log("No archive file for {0}: {1}", path, e.Message);
				return null;
			}
		}

		public override bool OpenStream()
		{
			try {
				_stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				return true;
			} catch (Exception e) {
				SMLogging.Log("Failed to open {0}: {1}", _path, e.Message);
				return false;
			}
		}

		public override int ReadStream(ref byte[] inArray, int inArrayOffset, int count)
		{
			return _stream.Read(inArray, inArrayOffset, count);
		}

		public override bool SeekStream(long offset, SeekStart startLoc)
		{
			_stream.Seek(offset, (SeekOrigin)startLoc);
			return true;
		}

		public override void CloseStream()
		{
			if (_stream != null) {
				_stream.Close();
				_stream = null;
			}
		}
	}
}
