/*
 * Parses one .contact XML file into a Contact, matching elements by local name so namespaces don't
 * matter. Name parts become single values, and each item of a mapped collection adds values
 * together with their labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SMProfiles
{
	/// <summary>
	/// A Windows Contacts .contact file, its fields named as WindowsContactMap maps them: the
	/// name's parts are single values; each item of a mapped collection adds multiple values,
	/// labelled by its labels (or its type).
	/// </summary>
	public class WindowsContactBridge : Contact
	{
		public WindowsContactBridge(string contactPath)
		{
			// Bad XML throws here, and AddressBook's caller logs and skips the file.
			XElement root = XDocument.Load(contactPath).Root;
			contactType = ContactType.WindowsContact;
			// Takes the first Name element anywhere in the document.
			XElement name = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Name");
			if (name != null)
				foreach (WindowsContactMapEntry entry in WindowsContactMap.contactNameEntryMap) {
					string value = _Child(name, entry.xmlPropertyName);
					if (value != null) singleValueDictionary[entry.rockKey] = value;
				}
			foreach (WindowsCollectionMap collection in WindowsContactMap.collectionMap) {
				// Looks only at the root's direct children.
				foreach (XElement list in root.Elements().Where(e => e.Name.LocalName == collection.collectionName)) {
					foreach (XElement item in list.Elements()) {
						var labels = item.Descendants().Where(e => e.Name.LocalName == "Label").Select(e => e.Value.Trim()).ToList();
						string type = _Child(item, "Type");
						// Labels are joined with commas: an item labelled Work and Preferred gets
						// "Work,Preferred". The type is used only when an item has no labels.
						if (labels.Count == 0 && type != null) labels.Add(type);
						foreach (WindowsContactMapEntry entry in collection.map) {
							string value = _Child(item, entry.xmlPropertyName);
							if (value == null) continue;
							// Both lists are created and appended together, so label i always
							// belongs to value i.
							if (!multiValueDictionary.ContainsKey(entry.rockKey)) {
								multiValueDictionary[entry.rockKey] = new List<object>();
								multiLabelDictionary[entry.rockKey] = new List<string>();
							}
							multiValueDictionary[entry.rockKey].Add(value);
							multiLabelDictionary[entry.rockKey].Add(string.Join(",", labels));
						}
					}
				}
			}
		}

		private static string _Child(XElement parent, string localName)
		{
			XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
			// A whitespace-only value counts as missing, so it is skipped.
			return (child == null || child.Value.Trim().Length == 0) ? null : child.Value.Trim();
		}
	}
}
