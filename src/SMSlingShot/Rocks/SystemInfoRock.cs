using System.Collections.Generic;
using SMProfiles;
using SMUtilities;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// Answers with the system profile (users with their components, system libraries) and the
	/// programs that must be quit (critical) or should be (noncritical) before migrating.
	/// </summary>
	public class SystemInfoRock : Rock
	{
		public static int ClassRockID() { return 100; }
		public override int RockID() { return ClassRockID(); }

		/// <summary>
		/// The payload is ignored.
		/// </summary>
		public static SystemInfoRock RockWithPayload(object payload) { return new SystemInfoRock(); }

		public override byte[] SerializedResult()
		{
			var critical = new List<string>();
			critical.AddRange(Component.CriticalConflicts());
			critical.AddRange(Bookmarks.CriticalConflicts());
			critical.AddRange(MailAccount.CriticalConflicts());
			return PListSerialization.SerializeToBytes(new Dictionary<string, object> {
				{ "profile", SystemProfiler.GetCurrentProfile().DictionaryRepresentation() },
				{ "criticalConflicts", critical },
				{ "noncriticalConflicts", MailAccount.NoncriticalConflicts() } }, false);
		}
	}
}
