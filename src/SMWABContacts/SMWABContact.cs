/*
 * Reads an address book file through AddressBookStore and copies each entry into three
 * dictionaries: single values, multiple values as lists, and a label list for each multi-valued
 * key. The getters hand out these dictionaries themselves, so a caller's changes alter the
 * contact.
 */
using System.Collections.Generic;
using SMNativeLib;

namespace SMWABContacts
{
	/// <summary>
	/// A contact of the Windows Address Book.
	/// </summary>
	public class SMWABContact
	{
		private Dictionary<string, object> _single = new Dictionary<string, object>();
		private Dictionary<string, List<object>> _multi = new Dictionary<string, List<object>>();
		private Dictionary<string, List<string>> _labels = new Dictionary<string, List<string>>();

		/// <summary>
		/// The contacts of the address book file; empty when it can't be opened.
		/// </summary>
		public static List<SMWABContact> ContactsInAddressBook(string path)
		{
			var contacts = new List<SMWABContact>();
			// A null result from Open leaves the list empty instead of failing.
			List<AddressBookEntry> entries = AddressBookStore.Open(path);
			if (entries != null)
				foreach (AddressBookEntry entry in entries)
					contacts.Add(new SMWABContact(entry));
			return contacts;
		}

		private SMWABContact(AddressBookEntry entry)
		{
			foreach (var value in entry.Single) _single[value.Key] = value.Value;
			foreach (var values in entry.Multi) {
				_multi[values.Key] = new List<object>(values.Value);
				object[] labels;
				// A multi-valued key without labels gets an empty list, so every key in _multi
				// also has an entry in _labels. Each label is cast to string.
				_labels[values.Key] = entry.Labels.TryGetValue(values.Key, out labels)
					? new List<string>(System.Array.ConvertAll(labels, l => (string)l)) : new List<string>();
			}
		}

		public Dictionary<string, object> GetSingleValueDictionary() { return _single; }
		public Dictionary<string, List<object>> GetMultipleValueDictionary() { return _multi; }
		public Dictionary<string, List<string>> GetMultipleValueLabelDictionary() { return _labels; }
	}
}
