using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using SMArchives;
using SMNativeLib;
using SMOutlookSupport;
using SMProfiles.Resources;
using SMUtilities;

namespace SMProfiles
{
	/// <summary>
	/// A POP3 or IMAP account of Outlook, from the mail profiles in the user's hive; a POP3
	/// account's messages come from its data file through MAPI.
	/// </summary>
	public class SMOutlookMailAccount : MailAccount
	{
		// The mail account settings of each profile sit under this subkey.
		private const string AccountsSubkey = "9375CFF0413111d3B88A00104B2A6676";

		private string _home;

		public SMOutlookMailAccount(string shortname) : base(shortname) { }

		public static string CriticalConflictName()
		{
			return WindowsMailAccount.IsRunning("outlook") ? Localizable.OUTLOOK : null;
		}

		public static string RecommendedConflictName()
		{
			return null;
		}

		/// <summary>
		/// Every POP3 and IMAP account of every Outlook profile of the user (Outlook 2013 and later
		/// keep profiles under Office, older ones under Windows Messaging Subsystem).
		/// </summary>
		public static LinkedList<MailAccount> MailAccountsWithSID(string shortname, string sid)
		{
			var accounts = new LinkedList<MailAccount>();
			var profileRoots = new List<string> { @"\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles" };
			foreach (string version in new[] { "15.0", "16.0" })
				profileRoots.Add(@"\Software\Microsoft\Office\" + version + @"\Outlook\Profiles");
			foreach (string root in profileRoots) {
				using (RegistryKey profiles = Registry.Users.OpenSubKey(sid + root)) {
					if (profiles == null) continue;
					foreach (string profile in profiles.GetSubKeyNames()) {
						using (RegistryKey accountKeys = profiles.OpenSubKey(profile + @"\" + AccountsSubkey)) {
							if (accountKeys == null) continue;
							foreach (string number in accountKeys.GetSubKeyNames()) {
								using (RegistryKey key = accountKeys.OpenSubKey(number)) {
									var account = new SMOutlookMailAccount(shortname);
									if (account.InitWithKey(key, UserProfile._HomeDirectoryForUser(shortname, sid)))
										accounts.AddLast(account);
								}
							}
						}
					}
				}
			}
			return accounts;
		}

		// Outlook keeps strings as UTF-16 binary values (older versions as strings) and numbers as
		// DWORDs.
		private static object Value(RegistryKey key, string name)
		{
			object value = key.GetValue(name);
			if (value is byte[])
				return Encoding.Unicode.GetString((byte[])value).TrimEnd('\0');
			return value;
		}

		private static int Number(RegistryKey key, string name, int defaultValue)
		{
			object value = key.GetValue(name);
			return value is int ? (int)value : defaultValue;
		}

		private bool InitWithKey(RegistryKey key, string home)
		{
			_home = home;
			_files = new LinkedList<SMFile>();
			accountSource = MailAccountSource.Outlook;
			string prefix;
			if (Value(key, "IMAP Server") != null) {
				accountType = MailAccountType.IMAP;
				prefix = "IMAP";
			} else if (Value(key, "POP3 Server") != null) {
				accountType = MailAccountType.POP3;
				prefix = "POP3";
				leaveMailOnServer = Number(key, "Leave on Server", 0) != 0;
			} else {
				return false;
			}
			accountName = (string)Value(key, "Account Name");
			emailAddress = (string)Value(key, "Email");
			displayName = (string)Value(key, "Display Name");
			incomingMailServer = (string)Value(key, prefix + " Server");
			incomingUsername = (string)Value(key, prefix + " User");
			incomingPort = Number(key, prefix + " Port", -1);
			incomingUseSSL = Number(key, prefix + " Use SSL", 0) != 0;
			incomingAuthentication = Number(key, prefix + " Use SPA", 0) != 0 ? MailAuthenticationMethod.SPA
				: incomingUsername != null ? MailAuthenticationMethod.Password : MailAuthenticationMethod.None;
			outgoingMailServer = (string)Value(key, "SMTP Server");
			outgoingMailUsername = (string)Value(key, "SMTP User");
			outgoingPort = Number(key, "SMTP Port", -1);
			outgoingUseSSL = Number(key, "SMTP Use SSL", 0) != 0;
			if (Number(key, "SMTP Use Auth", 0) != 0)
				outgoingAuthentication = outgoingMailUsername != null ? MailAuthenticationMethod.Password : incomingAuthentication;
			return true;
		}

		public override string GetSourceMailClientName() { return "Outlook Accounts"; }

		public override string DisplayName()
		{
			return String.Format(Localizable.FROM_OUTLOOK, accountName) + String.Format(" ({0})", accountType);
		}

		/// <summary>
		/// The POP3 account's messages from its data file (named by its address, as Outlook 2013
		/// and later name them), with the UIDLs the store keeps.
		/// </summary>
		public override void PopulateFiles(ref bool cancel)
		{
			if (_populated || accountType != MailAccountType.POP3) return;
			_populated = true;
			string dataFile = _home + SystemProfile.AppSupportDirectoryForPlatform() + @"\Microsoft\Outlook\" + emailAddress + ".pst";
			MessageStore store = OutlookMessageCache.StoreAtPath(dataFile);
			if (store == null) {
				SMLogging.Log("No Outlook data file for {0} at {1}", emailAddress, dataFile);
				return;
			}
			string[] tags = { "mail", accountSource.ToString(), accountName };
			foreach (string folder in store.Folders()) {
				foreach (StoredMessage message in store.Messages(folder)) {
					if (cancel) return;
					var attributes = new Dictionary<string, object>(message.Properties);
					object uidl;
					attributes.TryGetValue("UIDL", out uidl);
					attributes.Remove("UIDL");
					string name = System.IO.Path.GetFileNameWithoutExtension(message.Path);
					string url = SMFile.EncodedArchiveURLString(ownerShortname, tags, folder + ".mbox/Messages/" + name + ".emlx");
					_files.AddLast(new SMEmlxFile(new WindowsTextFile(new SMFileSystemFile(message.Path, url)), attributes, uidl as string, url));
				}
			}
		}
	}

	/// <summary>
	/// The account that holds the Outlook Express messages no account claims.
	/// </summary>
	public static class MailOrphanage
	{
		public static MailAccount OrphanedMessageAccount(string shortname)
		{
			return new OrphanedMessageAccount(shortname);
		}
	}

	internal class OrphanedMessageAccount : MailAccount
	{
		public OrphanedMessageAccount(string shortname) : base(shortname)
		{
			accountSource = MailAccountSource.Orphanage;
			accountName = Localizable.OTHER_MESSAGES;
			_files = new LinkedList<SMFile>();
		}

		public override string DisplayName() { return Localizable.OTHER_MESSAGES; }

		public override bool HasMessages() { return true; }

		/// <summary>
		/// The messages the Outlook Express store's map gave to no account; none when the store
		/// can't be opened.
		/// </summary>
		public override void PopulateFiles(ref bool cancel)
		{
			if (_populated) return;
			_populated = true;
			SMOESupport.OEManager manager = SMOESupport.OEManager.SharedManager();
			if (manager == null) return;
			manager.SetScrapeUIDL(true);
			manager.CreateMap(sVendedOLOEAddresses, ref cancel);
			string[] tags = { "mail", accountSource.ToString(), accountName };
			foreach (SMOESupport.OEMessage message in manager.OrphanedMessages()) {
				if (cancel) return;
				var text = new WindowsTextFile(new SMOESupport.SMOEFile(message));
				string url = SMFile.EncodedArchiveURLString(ownerShortname, tags, message.GetParentFolderPath() + "/" + text.GetName() + ".emlx");
				_files.AddLast(new SMEmlxFile(text, message.GetAttributes(), message.GetRemoteID(), url));
			}
		}
	}
}
