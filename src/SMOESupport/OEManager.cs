using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using SMArchives;
using SMNativeLib;
using SMUtilities;

namespace SMOESupport
{
	/// <summary>
	/// A message of the Outlook Express store.
	/// </summary>
	public class OEMessage
	{
		internal StoredMessage Stored;
		internal string Folder;
		internal string RemoteID;

		/// <summary>
		/// Where the message goes in the archive: its folder's mailbox, e.g. "Inbox.mbox/Messages".
		/// </summary>
		public string GetParentFolderPath() { return Folder + ".mbox/Messages"; }

		/// <summary>
		/// The properties the store keeps for the message, but its UIDL.
		/// </summary>
		public Dictionary<string, object> GetAttributes()
		{
			var attributes = new Dictionary<string, object>(Stored.Properties);
			attributes.Remove("UIDL");
			return attributes;
		}

		/// <summary>
		/// The POP3 UIDL, when scraped; null otherwise.
		/// </summary>
		public string GetRemoteID() { return RemoteID; }
	}

	/// <summary>
	/// The message file of an Outlook Express message, named by its id (the file name without
	/// extension).
	/// </summary>
	public class SMOEFile : SMFileSystemFile
	{
		public SMOEFile(OEMessage message) : base(message.Stored.Path, message.GetParentFolderPath() + "/" + Path.GetFileNameWithoutExtension(message.Stored.Path))
		{
			fileAttr[NameKey] = Path.GetFileNameWithoutExtension(message.Stored.Path);
		}
	}

	/// <summary>
	/// The current user's Outlook Express store (its Store Root from the registry), its default
	/// folders, and its messages mapped to the accounts' addresses.
	/// </summary>
	public class OEManager
	{
		private static OEManager sSharedManager;

		private MessageStore _store;
		private bool _scrapeUIDL;
		private Dictionary<string, string> _defaultFolders = new Dictionary<string, string>();
		private Dictionary<string, LinkedList<OEMessage>> _messagesByAddress = new Dictionary<string, LinkedList<OEMessage>>(StringComparer.OrdinalIgnoreCase);
		private LinkedList<OEMessage> _orphanedMessages = new LinkedList<OEMessage>();

		// The folders whose messages were sent by the account, not received.
		private static readonly string[] sSenderFolders = { "Sent Items", "Outbox", "Drafts" };

		/// <summary>
		/// Null when the store can't be opened.
		/// </summary>
		public static OEManager SharedManager()
		{
			if (sSharedManager == null) {
				MessageStore store = MessageStore.Open(StoreRoot());
				if (store != null)
					sSharedManager = new OEManager { _store = store };
			}
			return sSharedManager;
		}

		// HKCU\Identities\{Default User ID}\Software\Microsoft\Outlook Express\5.0\Store Root
		private static string StoreRoot()
		{
			using (RegistryKey identities = Registry.CurrentUser.OpenSubKey(@"Identities")) {
				string id = identities == null ? null : (string)identities.GetValue("Default User ID", null);
				if (id == null) return null;
				using (RegistryKey oe = identities.OpenSubKey(id + @"\Software\Microsoft\Outlook Express\5.0")) {
					string root = oe == null ? null : (string)oe.GetValue("Store Root", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
					return root == null ? null : Environment.ExpandEnvironmentVariables(root);
				}
			}
		}

		/// <summary>
		/// Finds the store's default folders by their names.
		/// </summary>
		public void MapDefaultFolderNames()
		{
			foreach (string folder in _store.Folders())
				foreach (string name in new[] { "Inbox", "Drafts", "Outbox", "Sent Items", "Junk E-mail", "Deleted Items" })
					if (string.Equals(folder, name, StringComparison.OrdinalIgnoreCase))
						_defaultFolders[name] = folder + ".mbox";
		}

		public string InboxPath() { return _DefaultFolder("Inbox"); }
		public string DraftboxPath() { return _DefaultFolder("Drafts"); }
		public string OutboxPath() { return _DefaultFolder("Outbox"); }
		public string SentboxPath() { return _DefaultFolder("Sent Items"); }
		public string JunkboxPath() { return _DefaultFolder("Junk E-mail"); }
		public string TrashboxPath() { return _DefaultFolder("Deleted Items"); }

		private string _DefaultFolder(string name)
		{
			string path;
			return _defaultFolders.TryGetValue(name, out path) ? path : null;
		}

		public void SetScrapeUIDL(bool scrape) { _scrapeUIDL = scrape; }

		/// <summary>
		/// Maps each message to the addresses given that it was sent to (From, in the sender
		/// folders) or received at (To, Cc, Delivered-To, elsewhere); a message of none is orphaned.
		/// </summary>
		public void CreateMap(List<string> addresses, ref bool cancel)
		{
			_messagesByAddress.Clear();
			_orphanedMessages.Clear();
			foreach (string folder in _store.Folders()) {
				bool sent = Array.Exists(sSenderFolders, f => f.Equals(folder, StringComparison.OrdinalIgnoreCase));
				foreach (StoredMessage stored in _store.Messages(folder)) {
					if (cancel) return;
					var message = new OEMessage { Stored = stored, Folder = folder };
					if (_scrapeUIDL && stored.Properties.ContainsKey("UIDL"))
						message.RemoteID = stored.Properties["UIDL"].ToString();
					string parties = HeaderFields(stored.Path, sent ? new[] { "from" } : new[] { "to", "cc", "delivered-to" });
					bool mapped = false;
					foreach (string address in addresses ?? new List<string>()) {
						if (address == null || parties.IndexOf(address, StringComparison.OrdinalIgnoreCase) < 0) continue;
						if (!_messagesByAddress.ContainsKey(address)) _messagesByAddress[address] = new LinkedList<OEMessage>();
						_messagesByAddress[address].AddLast(message);
						mapped = true;
					}
					if (!mapped) _orphanedMessages.AddLast(message);
				}
			}
		}

		/// <summary>
		/// The messages mapped to the address; null when none are.
		/// </summary>
		public LinkedList<OEMessage> AllMessagesForEmail(string address)
		{
			LinkedList<OEMessage> messages;
			return (address != null && _messagesByAddress.TryGetValue(address, out messages)) ? messages : null;
		}

		/// <summary>
		/// The messages the last map gave to no address.
		/// </summary>
		public LinkedList<OEMessage> OrphanedMessages() { return _orphanedMessages; }

		// The named header fields of the message, joined (continuation lines included).
		internal static string HeaderFields(string path, string[] names)
		{
			var found = new System.Text.StringBuilder();
			bool inField = false;
			try {
				foreach (string line in File.ReadLines(path)) {
					if (line.Length == 0) break;
					if ((line[0] == ' ' || line[0] == '\t')) {
						if (inField) found.Append(line);
						continue;
					}
					int colon = line.IndexOf(':');
					inField = colon > 0 && Array.IndexOf(names, line.Substring(0, colon).Trim().ToLowerInvariant()) >= 0;
					if (inField) found.Append(line.Substring(colon + 1)).Append(' ');
				}
			} catch (IOException e) {
				SMLogging.Log("Can't read message {0}: {1}", path, e.Message);
			}
			return found.ToString();
		}
	}
}
