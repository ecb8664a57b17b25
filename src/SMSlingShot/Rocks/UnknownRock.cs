using System.Collections.Generic;
using SMUtilities;

namespace SMSlingShot.Rocks
{
	/// <summary>
	/// A request this side doesn't understand: answers {"result": -1} so the peer isn't left
	/// waiting.
	/// </summary>
	public class UnknownRock : Rock
	{
		public override int RockID() { return ClassRockID(); }

		public override byte[] SerializedResult()
		{
			return PListSerialization.SerializeToBytes(new Dictionary<string, object> { { "result", -1 } }, false);
		}
	}
}
