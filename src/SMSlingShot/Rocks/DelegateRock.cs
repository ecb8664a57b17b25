using System.Collections.Generic;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// A status update from the peer: its payload dictionary goes to the server's observer; no
	/// reply is sent.
	/// </summary>
	public class DelegateRock : Rock
	{
		public Dictionary<string, object> Dictionary { get; private set; }

		public static int ClassRockID() { return 103; }
		public override int RockID() { return ClassRockID(); }

		public static DelegateRock RockWithPayload(object payload)
		{
			return new DelegateRock { Dictionary = payload as Dictionary<string, object> ?? new Dictionary<string, object>() };
		}

		public override bool ReturnsData() { return false; }
	}
}
