/*
 * Reads the user's contacts from two places, the Windows Address Book file and every .contact file
 * below the home's Contacts folder, into Contact objects when constructed. PopulateFiles then
 * turns them all into one property list file under the "contacts" tag. Attributes and the contact
 * count are fixed at construction, so later changes to the list don't show in them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using SMArchives;
using SMUtilities;
using SMWABContacts;

namespace SMProfiles.Users_and_Components.Address_Book
{
	/// <summary>
	/// The user's contacts, from the Windows Address Book and Windows Contacts, sent as one
	/// property list file: an array of contacts (type, single, multi, labels).
	/// </summary>
	public class AddressBook : IBackingObject
	{
		private List<Contact> _contacts = new List<Contact>();
		private Dictionary<string, object> _attributes;
		private LinkedList<SMFile> _files = new LinkedList<SMFile>();
		private string _shortname;

		public AddressBook(string sid, string shortname)
		{
			_shortname = shortname;
			string home = UserProfile._HomeDirectoryForUser(shortname, sid);
			foreach (SMWABContact contact in SMWABContact.ContactsInAddressBook(_WABPath(sid, shortname, home)))
				_contacts.Add(new WABContactBridge(contact));
			string contactsFolder = home + @"\Contacts";
			// The home check runs first, so a null home, whose path string would come out as
			// "\Contacts", never reaches Directory.Exists.
			if (home != null && Directory.Exists(contactsFolder))
				foreach (string file in Directory.GetFiles(contactsFolder, "*.contact", SearchOption.AllDirectories)) {
					// A contact file that can't be read is logged and skipped; the other files
					// still load.
					try {
						_contacts.Add(new WindowsContactBridge(file));
					} catch (Exception e) {
						SMLogging.Log("Can't read contact {0}: {1}", file, e.Message);
					}
				}
			_attributes = new Dictionary<string, object> {
				{ "RootURL", SMFile.EncodedArchiveURLString(shortname, new[] { "contacts" }, null) },
				{ "ContactCount", _contacts.Count } };
		}

		// The .wab file the user's WAB4 key names, else the default one in the roaming folder.
		private static string _WABPath(string sid, string shortname, string home)
		{
			using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\WAB\WAB4\Wab File Name")) {
				string path = key == null ? null : (string)key.GetValue("", null);
				// %USERPROFILE% is swapped for this user's home folder rather than the current
				// process's own, and a null home becomes empty.
				if (path != null) return Environment.ExpandEnvironmentVariables(path.Replace("%USERPROFILE%", home ?? ""));
			}
			// When neither the key nor a home folder exists, the path is null.
			return home == null ? null : home + SystemProfile.AppSupportDirectoryForPlatform(true) + @"\Microsoft\Address Book\" + shortname + ".wab";
		}

		public int GetContactCount() { return _contacts.Count; }

		public Dictionary<string, object> Attributes() { return _attributes; }

		public LinkedList<SMFile> Files() { return _files; }

		public void PopulateFiles(ref bool cancel)
		{
			// Builds the file only once; later calls keep it, and cancel is never consulted.
			if (_files.Count > 0) return;
			var contacts = new List<object>();
			foreach (Contact contact in _contacts)
				contacts.Add(contact.DictionaryRepresentation());
			// Uses the same "contacts" tag as RootURL, so the file sits below that root.
			string url = SMFile.EncodedArchiveURLString(_shortname, new[] { "contacts" }, "Contacts.plist");
			_files.AddLast(new SMPlistFile(PListSerialization.SerializeToBytes(contacts, false), url));
		}

		public void CleanUp() { }
	}
}
