using SMProfiles;

namespace SMArchives
{
	/// <summary>
	/// A property list held in memory, sent as a file under its archive URL.
	/// </summary>
	class SMPlistFile : SMMemoryFile
	{
		public SMPlistFile(byte[] plistData, string archiveURLString) : base(plistData, archiveURLString)
		{
		}
	}
}
