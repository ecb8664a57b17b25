using System.Collections.Generic;

namespace SMProfiles
{
	/// <summary>
	/// A contact as the peer takes it: single values (field to value), multiple values (field to
	/// its values) with a label for each, and where it came from.
	/// </summary>
	public class Contact
	{
		protected Dictionary<string, object> singleValueDictionary = new Dictionary<string, object>();
		protected Dictionary<string, List<object>> multiValueDictionary = new Dictionary<string, List<object>>();
		protected Dictionary<string, List<string>> multiLabelDictionary = new Dictionary<string, List<string>>();
		protected ContactType contactType = ContactType.Error;

		public Dictionary<string, object> DictionaryRepresentation()
		{
			return new Dictionary<string, object> {
				{ "type", contactType.ToString() }, { "single", singleValueDictionary },
				{ "multi", multiValueDictionary }, { "labels", multiLabelDictionary } };
		}
	}
}
