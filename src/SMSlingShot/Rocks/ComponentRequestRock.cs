using System;
using System.Collections.Generic;
using SMArchives;
using SMProfiles;
using SMUtilities;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// Sends the files of one component ({"id": n}) as an archive, populating it first.
	/// </summary>
	public class ComponentRequestRock : Rock
	{
		private int _componentID;

		public static int ClassRockID() { return 101; }
		public override int RockID() { return ClassRockID(); }

		public static ComponentRequestRock RockWithPayload(object payload)
		{
			try {
				return new ComponentRequestRock { _componentID = (int)(long)((Dictionary<string, object>)payload)["id"] };
			} catch (Exception e) {
				SMLogging.Log("Failed to deserialize ComponentRequest rock: {0}", e);
				return null;
			}
		}

		/// <summary>
		/// The bytes written, or -1 when there is no such component or the stream fails.
		/// </summary>
		public override long SendResultOnStream(object stream)
		{
			SystemProfile profile = SystemProfiler.GetCurrentProfile();
			string owner = "root";
			Component component = null;
			foreach (UserProfile user in profile.Users) {
				component = user.ComponentWithID(_componentID);
				if (component != null) {
					owner = user.Shortname;
					break;
				}
			}
			if (component == null)
				component = profile.ComponentWithID(_componentID);
			if (component == null) {
				SMLogging.Log("Can't find component with id {0}", _componentID);
				return -1;
			}
			SystemProfiler.PopulateComponent(component);
			long written = new ArchiveWriter(stream, owner, component.BasePath, "lite", null, true).Write(new List<SMFile>(component.OrderedFiles));
			component.CleanUpComponent();
			return written;
		}
	}
}
