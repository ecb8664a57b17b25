using System.Collections.Generic;
using SMUtilities;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// Tests the link: answers {"result": 1}, with the payload sent back as "echo".
	/// </summary>
	public class TestRock : Rock
	{
		private object _payload;

		public static int ClassRockID() { return 1; }
		public override int RockID() { return ClassRockID(); }

		public static TestRock RockWithPayload(object payload) { return new TestRock { _payload = payload }; }

		public override byte[] SerializedResult()
		{
			var result = new Dictionary<string, object> { { "result", 1 } };
			if (_payload != null) result["echo"] = _payload;
			return PListSerialization.SerializeToBytes(result, false);
		}
	}
}
