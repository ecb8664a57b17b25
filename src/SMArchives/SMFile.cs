using System;
using System.Collections.Generic;

namespace SMArchives
{
	/// <summary>
	/// Base for archive entries. All metadata lives in fileAttr under the keys below. When a key is
	/// absent, the getters return fallback values instead of throwing.
	/// </summary>
	public abstract class SMFile : IComparable
	{
        // Attribute keys
        public const string NameKey = "name";
        public const string IsDirectoryKey = "isDir";
        public const string OwnerKey = "owner";
        public const string ModeKey = "mode";
        public const string CompressionKey = "compression";
        public const string LengthKey = "length";
        public const string ModTimeKey = "modTime";
        public const string ArchiveURLKey = "archiveURL";
        public const string SizeEstimatedKey = "sizeEstimated";
        public const string HasBeenTransferedKey = "hasBeenTransfered";

        /// <summary>
        /// The getters cast stored values directly, so each key must hold the type its getter
        /// expects: bool for isDir, sizeEstimated and hasBeenTransfered, long for length and
        /// modTime, and string for the rest. Any other type throws InvalidCastException.
        /// </summary>
        internal Dictionary<string, object> fileAttr = new Dictionary<string, object>();

        // open the archive file for reading its data
        public abstract bool OpenStream();
        public abstract int ReadStream(ref byte[] inArray, int inArrayOffset, int count);
        public abstract bool SeekStream(long offset, SeekStart startLoc);
        public abstract void CloseStream();

        /// <summary>
        /// Reads into inArray starting at index 0.
        /// </summary>
        public int ReadStream(ref byte[] inArray, int count)
        {
            return ReadStream(ref inArray, 0, count);
        }

        public static string EncodedArchiveURLString (string shortname,
			string[] domainComponents,
			string path)
		{
			string urlString = "x-migration://";
			if (shortname != null)
				urlString += "user." + shortname.Replace(".", "%2E") + ".";
			for (int i=0; i<domainComponents.Length; i++)
				urlString += domainComponents[i].ToLower().Replace(".", "%2E") + ((i < (domainComponents.Length - 1)) ? "." : "");
			urlString += "/";
			if (path != null)
				urlString += path;
			return urlString;
		}

		protected SMFile()
		{
		}

		// Standardized URL for modeling archive path.
		// The URL contain elements that are extractable by clients.
		//   The domain and username follow "x-migration://" (if applicable).
		//   The component is 'user' for user-owned files, or 'system' for system-owned
		//   files, and the name follows.
		//   The path follows.
		//   Any '.' found in the domain items, user shortnames, or component names must be replaced with '%2E'
		// path is not encoded
		// Examples:
		//   x-migration://user.billy%2Ebob.server%2Eexample.user.billybob/path/to/file
		//   x-migration://server%2Eexample.system.files/path/to/file
		public override string ToString()
		{
			if (!fileAttr.ContainsKey(ArchiveURLKey))
				return "::no aurl::";
			return (string)fileAttr[ArchiveURLKey];
		}

        public string GetName()
        {
            if (!fileAttr.ContainsKey(NameKey))
                return "Error";
            return (string)fileAttr[NameKey];
        }

        public bool IsDirectory()
        {
            if (!fileAttr.ContainsKey(IsDirectoryKey))
                return false;
            return (bool)fileAttr[IsDirectoryKey];
        }

        public string GetOwner()
        {
            if (!fileAttr.ContainsKey(OwnerKey))
                return "Error";
            return (string)fileAttr[OwnerKey];
        }

        public string GetFileMode()
        {
            if (!fileAttr.ContainsKey(ModeKey))
                return "Error";
            return (string)fileAttr[ModeKey];
        }

        public string GetCompressionMode()
        {
            if (!fileAttr.ContainsKey(CompressionKey))
                return "Error";
            return (string)fileAttr[CompressionKey];
        }

        /// <summary>
        /// -1 means no length was recorded, which is distinct from a real zero length.
        /// </summary>
        public long GetFileSize()
        {
            if (!fileAttr.ContainsKey(LengthKey))
                return -1;
            return (long)fileAttr[LengthKey];
        }

		public long GetModTime()
		{
			if (!fileAttr.ContainsKey(ModTimeKey))
				return 0;
			return (long)fileAttr[ModTimeKey];
		}

		public string GetArchivePath()
		{
			if (!fileAttr.ContainsKey(ArchiveURLKey))
				return null;
            return (string)fileAttr[ArchiveURLKey];
		}

		/// <summary>
		/// If the flag is absent, reading it stores false, so the first call adds an entry to
		/// fileAttr.
		/// </summary>
		public bool HasBeenTransfered()
		{
			if (!fileAttr.ContainsKey(HasBeenTransferedKey)) {
				fileAttr.Add (HasBeenTransferedKey, false);
				return false;
			}
			return (bool)fileAttr[HasBeenTransferedKey];
		}

		public void TransferedFile()
		{
			fileAttr[HasBeenTransferedKey] = true;
		}

        public bool IsSizeEstimated()
        {
            if (!fileAttr.ContainsKey(SizeEstimatedKey))
                return false;
            return (bool)fileAttr[SizeEstimatedKey];
        }

        // allow sorting of collections of archive files by this method
        public int CompareTo(object obj2)
        {
            // Ordering compares archive URLs lowercased, so paths that differ only in case sort as
            // equal.
            if (obj2 == null || !(obj2 is SMFile))
                throw new System.ArgumentException();

            SMFile file2 = (SMFile)obj2;
            string path2 = file2.GetArchivePath();
            if (path2 == null)
                throw new System.ArgumentException();

            return GetArchivePath().ToLower().CompareTo(path2.ToLower());
        }

		// The returned stream object may not be supported by all subclasses
		public virtual System.IO.FileStream GetFileStream()
		{
			throw new System.NotSupportedException();
		}

        public virtual bool SupportsFileStream()
        {return false;}

        public virtual bool CalculateExactSize()
        {return true;}
	}
}
