// Stand-in for the Windows Address Book (wab32), which only Windows opens: the .wab file is a
// property list, an array of contacts, each a dictionary with "single" (property to value),
// "multi" (property to an array of values) and "labels" (property to an array of labels).
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace SMNativeLib
{
	public class AddressBookEntry
	{
		public Dictionary<string, object> Single = new Dictionary<string, object>();
		public Dictionary<string, object[]> Multi = new Dictionary<string, object[]>();
		public Dictionary<string, object[]> Labels = new Dictionary<string, object[]>();
	}

	public static class AddressBookStore
	{
		/// <summary>
		/// The contacts of the .wab file; null when it is missing or unreadable.
		/// </summary>
		public static List<AddressBookEntry> Open(string path)
		{
			if (path == null || !File.Exists(path)) return null;
			try {
				var entries = new List<AddressBookEntry>();
				foreach (NSObject contact in (NSArray)PropertyListParser.Parse(path)) {
					var entry = new AddressBookEntry();
					var dict = (NSDictionary)contact;
					NSObject part;
					if (dict.TryGetValue("single", out part))
						foreach (var p in (NSDictionary)part) entry.Single[p.Key] = p.Value.ToObject();
					if (dict.TryGetValue("multi", out part))
						foreach (var p in (NSDictionary)part) entry.Multi[p.Key] = (object[])p.Value.ToObject();
					if (dict.TryGetValue("labels", out part))
						foreach (var p in (NSDictionary)part) entry.Labels[p.Key] = (object[])p.Value.ToObject();
					entries.Add(entry);
				}
				return entries;
			} catch (System.Exception) {
				return null;
			}
		}
	}
}
