/*
 * Discovers a Windows user's mail accounts across several desktop mail clients and exposes each
 * one as a backing object for archiving. MailAccountsForUser picks a probe order from the OS major
 * version. It calls the private loaders, which scan profile folders or the user's registry hive
 * and keep only accounts whose subclass init succeeds, and then appends an orphaned-message
 * account when anything was found. The accessors, ToString and Attributes read the protected
 * fields, and Attributes caches its dictionary on first call. GetMessageAttributesForAccount reads
 * POP3 UIDLs from a message-store database once per database path and serves later calls from a
 * static cache.
 */
using System;
using System.IO;

using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices;

using Microsoft.Win32;

using SMNativeUtils;
using SMUtilities;
using SMArchives;

namespace SMProfiles
{
	/// <summary>
	/// Base for the client-specific account types. The base itself never assigns the account fields
	/// beyond their defaults, only ownerShortname in the constructor, so every value read here
	/// comes from a derived type or stays at its default.
	/// </summary>
	public class MailAccount : IBackingObject
	{
		#region Other Data Members
		protected String accountName = null;
		
		/// <summary>
		/// Error is the default until a type is set. CanBeTransferredCrossSession only returns true
		/// for IMAP and HasMessages only for POP3, so an Error account gets false from both.
		/// </summary>
		protected MailAccountType accountType = MailAccountType.Error;
		protected MailAccountSource accountSource = MailAccountSource.Error;
		
		protected String emailAddress = null;
		protected String displayName = null;
		
		protected String incomingMailServer = null;
		protected String incomingUsername = null;
		
		protected bool incomingUseSSL = false;
		/// <summary>
		/// -1 means no port was set; ToString and Attributes report it as is.
		/// </summary>
		protected int incomingPort = -1;
		
		protected bool incomingUseTLS = false;
		protected bool incomingUseSPA = false;
		
		// IMAP Only
		protected bool checkForNewMail = false;
		protected String rootIMAPFolder = null;
		
		// POP3 Only
		protected bool leaveMailOnServer = false;
		protected bool expireMail = false;
		/// <summary>
		/// Only reported by ToString and Attributes when expireMail is true.
		/// </summary>
		protected int daysUntilExpiration = 0;
		
		protected String outgoingMailServer = null;
		protected String outgoingMailUsername = null;
		
		protected bool outgoingUseSSL = false;
		/// <summary>
		/// -1 means no port was set, as for incomingPort.
		/// </summary>
		protected int outgoingPort = -1;
		
		protected bool outgoingUseTLS = false;
		protected MailAuthenticationMethod outgoingAuthentication 
			= MailAuthenticationMethod.None;
		
		/// <summary>
		/// Each default folder path is added to Attributes only when it is non-null.
		/// </summary>
		protected String defaultInboxPath = null;
		protected String defaultDraftboxPath = null;
		protected String defaultOutboxPath = null;
		protected String defaultSentboxPath = null;
		protected String defaultJunkboxPath = null;
		protected String defaultTrashboxPath = null;
		protected MailAuthenticationMethod incomingAuthentication 
			= MailAuthenticationMethod.None;
		
		/// <summary>
		/// Account owner; it is the only field the constructor sets and is used to encode the root
		/// archive URL in Attributes.
		/// </summary>
		protected String ownerShortname = null;
		
		/// <summary>
		/// Stays null in the base class, so Files returns null unless a derived type assigns it.
		/// </summary>
		protected LinkedList<SMFile> _files = null;
		protected bool _populated = false;
		
		static protected List<String> sVendedOLOEAddresses = null;
		#endregion
		
		#region Mail Account Conflicts
		/// <summary>
		/// Collects the blocking conflict names reported by each client class, skipping nulls.
		/// Outlook and Windows Live Mail are always asked. The Outlook Express check runs only on
		/// OS major version 5 and the Windows Mail check only on major 6, so on any other version
		/// neither runs. An empty list means no client reported a conflict.
		/// </summary>
		static public List<string> CriticalConflicts()
		{
			List<string> conflicts = new List<string>();

			string conflict = SMOutlookMailAccount.CriticalConflictName();
			if (conflict != null) conflicts.Add(conflict);

			if (Environment.OSVersion.Version.Major == 5) {
				conflict = OutlookExpressAccount.CriticalConflictName();
				if (conflict != null) conflicts.Add(conflict);
			}
			else if (Environment.OSVersion.Version.Major == 6) {
				conflict = WindowsMailAccount.CriticalConflictName();
				if (conflict != null) conflicts.Add(conflict);
			}

			conflict = WindowsLiveMailAccount.CriticalConflictName();
			if (conflict != null) conflicts.Add(conflict);

			return conflicts;
		}
		
		/// <summary>
		/// Same probe order and version gating as CriticalConflicts, but collects the recommended,
		/// non-blocking names.
		/// </summary>
		static public List<string> NoncriticalConflicts()
		{
			List<string> conflicts = new List<string>();
			
			string conflict = SMOutlookMailAccount.RecommendedConflictName();
			if (conflict != null) conflicts.Add(conflict);
			
			if (Environment.OSVersion.Version.Major == 5) {
				conflict = OutlookExpressAccount.RecommendedConflictName();
				if (conflict != null) conflicts.Add(conflict);
			}
			else if (Environment.OSVersion.Version.Major == 6) {
				conflict = WindowsMailAccount.RecommendedConflictName();
				if (conflict != null) conflicts.Add(conflict);
			}
			
			conflict = WindowsLiveMailAccount.RecommendedConflictName();
			if (conflict != null) conflicts.Add(conflict);

			return conflicts;
		}
		
		public virtual bool CanBeTransferredCrossSession()
		{
			return (accountType == MailAccountType.IMAP);
		}
		#endregion
		
		#region Initial Account Loading
		/// <summary>
		/// On major version 5 the order is Outlook Express, Windows Live Mail, then Outlook. Every
		/// other version uses Windows Mail, Windows Live Mail, Outlook, then Outlook Express.
		/// Outlook is probed only when a supported install is found. A loader that returns null is
		/// treated as having no accounts.
		/// </summary>
		static public LinkedList<MailAccount> MailAccountsForUser(String shortname, String sid)
		{
			var mailAccounts = new LinkedList<MailAccount>();
			
			if (Environment.OSVersion.Version.Major == 5)
			{
				
				var oe5Accounts = LoadOutlookExpress5AccountsForUser(shortname, sid);
				if (oe5Accounts != null)
					foreach (MailAccount account in oe5Accounts)
						mailAccounts.AddLast(account);
				
				var wlmAccounts = LoadWindowsLiveMailAccountsForUser(shortname, sid);
				if (wlmAccounts != null)
					foreach (MailAccount account in wlmAccounts)
						mailAccounts.AddLast(account);
				
				if (SystemProfile.HasSupportedOutlookInstalled())
				{
					var smoAccounts = SMOutlookMailAccount.MailAccountsWithSID(shortname, sid);
					if (smoAccounts != null)
						foreach (MailAccount account in smoAccounts)
							mailAccounts.AddLast(account);
				}
			}
			else
			{
				var wmAccounts = LoadWindowsMailAccountsForUser(shortname, sid);
				if (wmAccounts != null)
					foreach (MailAccount account in wmAccounts)
						mailAccounts.AddLast(account);
				
				var wlmAccounts = LoadWindowsLiveMailAccountsForUser(shortname, sid);
				if (wlmAccounts != null)
					foreach (MailAccount account in wlmAccounts)
						mailAccounts.AddLast(account);
				
				if (SystemProfile.HasSupportedOutlookInstalled())
				{
					var smoAccounts = SMOutlookMailAccount.MailAccountsWithSID(shortname, sid);
					if (smoAccounts != null)
						foreach (MailAccount account in smoAccounts)
							mailAccounts.AddLast(account);
				}
				
				var oe5Accounts = LoadOutlookExpress5AccountsForUser(shortname, sid);
				if (oe5Accounts != null)
					foreach (MailAccount account in oe5Accounts)
						mailAccounts.AddLast(account);
			}
			
			// The orphan-message account is appended last and only when at least one real account
			// was found, so a user with no accounts gets an empty list.
			if (mailAccounts.Count > 0)
				mailAccounts.AddLast(MailOrphanage.OrphanedMessageAccount(shortname));
			
			return mailAccounts;
		}
		
		public MailAccount(String shortName)
		{
			ownerShortname = shortName;
		}
		
		static private LinkedList<MailAccount> LoadWindowsMailAccountsForUser(
				String shortname,
				String sid)
		{
			String basePath = WindowsMailAccount.GetBasepathForShortnameAndSid(shortname, sid);
			LinkedList<MailAccount> mailAccounts = new LinkedList<MailAccount>();
			
			// A missing base folder returns null rather than an empty list; MailAccountsForUser
			// treats both alike.
			if (!Directory.Exists(basePath))
				return null;
			
			// EndsWith includes the leading backslash, so only whole folder names match; a folder
			// named MyBackup, for example, is still scanned.
			String[] subdirs = Directory.GetDirectories(basePath);
			foreach (String subdir in subdirs)
			{
				// We know all of these are not locations for accounts
				if (subdir.EndsWith(@"\Backup") ||
				    subdir.EndsWith(@"\Local Folders") ||
				    subdir.EndsWith(@"\Microsoft Communities") ||
				    subdir.EndsWith(@"\Stationery"))
				{
					continue;
				}
				
				// Otherwise, run through each account
				String[] subdirAccounts = Directory.GetFiles(subdir, "*.oea");
				// Each .oea file becomes an account only if InitWithAccountPath accepts it;
				// rejected files are dropped without logging.
				foreach (String accountPath in subdirAccounts)
				{
					var mailAccount = new WindowsMailAccount(shortname);
					if (mailAccount.InitWithAccountPath(accountPath))
						mailAccounts.AddLast(mailAccount);
				}
			}
			
			// Local Folders was skipped in the loop above and is scanned here on its own, so its
			// accounts always come after those of the other folders.
			String localFoldersDir = basePath + @"\Local Folders";
			
			if (Directory.Exists(localFoldersDir))
			{
				String[] accounts = Directory.GetFiles(localFoldersDir, "*.oea");
				
				foreach (String accountPath in accounts)
				{
					var mailAccount = new WindowsMailAccount(shortname);
					if (mailAccount.InitWithAccountPath(accountPath))
						mailAccounts.AddLast(mailAccount);
				}
			}
			
			return mailAccounts;
		}
		
		static private LinkedList<MailAccount> LoadOutlookExpress5AccountsForUser(
				String shortname,
				String sid)
		{
			// Reads the user's loaded hive under HKEY_USERS by SID. If the Accounts key is not
			// there, an empty list is returned, not null.
			var key = Registry.Users;
			var mailAccounts = new LinkedList<MailAccount>();
			
			var userKey = key.OpenSubKey(sid + @"\Software\Microsoft\Internet Account Manager\Accounts", false);
			if (userKey == null)
				return mailAccounts;
	
			// Only subkeys whose names start with "000000" are treated as accounts.
			foreach (String subkeyName in userKey.GetSubKeyNames())
			{
				// Not an account subkey. Skip it.
				if (!subkeyName.StartsWith("000000"))
					continue;
	
				var mailAccount = new OutlookExpressAccount(shortname);
				
				if (mailAccount.InitWithSIDAndAccountNumber(sid, subkeyName))
				{
					mailAccounts.AddLast(mailAccount);
				}
			}
			
			// The key is closed only on this path; the early return had no key open.
			userKey.Close();
			return mailAccounts;
		}
		
		static private LinkedList<MailAccount> LoadWindowsLiveMailAccountsForUser(
				String shortname,
				String sid)
		{
			// The root is the home directory, the app-support path and the client folder joined by
			// plain concatenation, so any separator must come from those values.
			var homeDir = UserProfile._HomeDirectoryForUser(shortname, sid);
			var profileDir = SystemProfile.AppSupportDirectoryForPlatform() + @"\Microsoft\Windows Live Mail";
			var basePath = homeDir + profileDir;
			
			var mailAccounts = new LinkedList<MailAccount>();
			
			if (!Directory.Exists(basePath))
				return null;
			
			var subDirs = Directory.GetDirectories(basePath);
			// Folder names are compared exactly against the last path component. Any folder not on
			// this list, Local Folders included, is scanned for .oeaccount files.
			var extraDirs = new string[] { "Backup", "Calendars", "Microsoft Communities", "Outbox", "Proof", "Sentinel", "Storage Folders", "Your Feeds" };
			
			foreach (var subDir in subDirs)
			{
				// Example: a subfolder path ending in \Windows Live Mail\Outbox splits to the last
				// component Outbox, which is on the list and skipped.
				var items = subDir.Split('\\');
				var lastComponent = items[items.Length-1];
				
				if (!Others.ArrayContains(extraDirs, lastComponent))
				{
					String[] subdirAccounts = Directory.GetFiles(subDir, "*.oeaccount");
					foreach (String accountPath in subdirAccounts)
					{
						var mailAccount = new WindowsLiveMailAccount(shortname);
						if (mailAccount.InitWithAccountPath(accountPath))
							mailAccounts.AddLast(mailAccount);
					}
				}
			}
			
			return mailAccounts;
		}
		#endregion
		
		#region Folder Population
		/// <summary>
		/// The base version does nothing. cancel is passed by reference so an override can check it
		/// or set it.
		/// </summary>
		public virtual void PopulateFiles(ref bool cancel)
		{
			// To Be Implemented By Child
		}
		
		public virtual void CleanUp()
		{
		}
		#endregion
		
		#region Accessors
		public string AccountName()
		{
			return accountName;
		}
		
		public String EmailAddress()
		{
			return emailAddress;
		}
		
		public String GetDisplayName()
		{
			return displayName;
		}
		
		public MailAccountSource GetAccountSource()
		{
			return accountSource;
		}
		
		public virtual String GetSourceMailClientName()
		{
			return "Generic Mail Accounts";
		}
		
		public MailAccountType GetMailAccountType()
		{
			return accountType;
		}
		
		public String GetIncomingMailServerUserName()
		{
			return incomingUsername;
		}
		
		public String GetIncomingMailServer()
		{
			return incomingMailServer;
		}
		
		public MailAuthenticationMethod GetIncomingMailAuthenticationMethod()
		{
			return incomingAuthentication;
		}
		
		public virtual String DisplayName()
		{
			return SMProfiles.Resources.Localizable.MAIL_ACCOUNT;
		}
		
		public String GetOutgoingMailServerUserName()
		{
			return outgoingMailUsername;
		}
		
		public String GetOutgoingMailServer()
		{
			return outgoingMailServer;
		}
		
		public MailAuthenticationMethod GetOutgoingMailAuthenticationMethod()
		{
			return outgoingAuthentication;
		}
		
		public bool ShouldAutomaticallyCheckForMail()
		{
			return checkForNewMail;
		}
		
		public String RootIMAPFolder()
		{
			return rootIMAPFolder;
		}
		
		public bool LeaveMailOnServer()
		{
			return leaveMailOnServer;
		}
		
		public bool MailExpires()
		{
			return expireMail;
		}
		
		public int MailExpirationInDays()
		{
			return daysUntilExpiration;
		}
		
		/// <summary>
		/// Always returns a new empty list; it does not read _files.
		/// </summary>
		public List<SMFile> EMLFilesForAccount()
		{
			return new List<SMFile>();
		}
		#endregion
		
		#region Helpers
		/// <summary>
		/// Multi-line dump of the settings. The IMAP or POP3 block appears only for those types,
		/// and the expiry line only when expireMail is set.
		/// </summary>
		public override String ToString()
		{
			String retVal = "";
			
			retVal += "================================================\r\n";
			retVal += "Account Name: " + accountName + "\r\n";
			retVal += "Display Name: " + displayName + "\r\n";
			retVal += "Email Address: " + emailAddress + "\r\n";
			retVal += "Account Source: " + accountSource.ToString() + "\r\n";
			
			retVal += "------------------------------------------------\r\n";
			
			retVal += "Incoming Account Type: " + accountType.ToString() + "\r\n";
			retVal += "Incoming Mail Srv: " + incomingMailServer + "\r\n";
			retVal += "Incoming Mail UN: " + incomingUsername + "\r\n";
			retVal += "Incoming Mail Port: " + incomingPort + "\r\n";
			retVal += "Incoming Mail Use SSL: " + incomingUseSSL.ToString() + "\r\n";
			retVal += "Incoming Mail Use TLS: " + incomingUseTLS.ToString() + "\r\n";
			
			if (accountType == MailAccountType.IMAP)
			{
				retVal += "Check For Incoming Mail: " + checkForNewMail.ToString() + "\r\n";
				retVal += "Root IMAP Folder: " + rootIMAPFolder + "\r\n";
			}
			else if (accountType == MailAccountType.POP3)
			{
				retVal += "Leave Mail On Server: " + leaveMailOnServer.ToString() + "\r\n";
				if (expireMail)
					retVal += "Expires In " + daysUntilExpiration + " Days.\r\n";
			}
			
			retVal += "Incoming Mail Auth Method: " + incomingAuthentication.ToString() + "\r\n";
			
			retVal += "------------------------------------------------\r\n";
			
			retVal += "Outgoing Mail Srv: " + outgoingMailServer + "\r\n";
			retVal += "Outgoing Mail UN: " + outgoingMailUsername + "\r\n";
			retVal += "Outgoing Mail Port: " + outgoingPort + "\r\n";
			retVal += "Outgoing Mail Use SSL: " + outgoingUseSSL.ToString() + "\r\n";
			retVal += "Outgoing Mail Use TLS: " + outgoingUseTLS.ToString() + "\r\n";
			retVal += "Outgoing Mail Auth Method: " + outgoingAuthentication.ToString() + "\r\n";
			
			retVal += "================================================\r\n";
			
			return retVal;
		}

		public virtual bool MessageAreAggregated()
		{
			return true;
		}
		
		/// <summary>
		/// Only POP3 accounts count as holding messages here; IMAP and Error accounts return false
		/// unless an override says otherwise.
		/// </summary>
		public virtual bool HasMessages()
		{
			return (this.accountType == MailAccountType.POP3);
		}
		#endregion
		
		#region IBackingObject Impl
		/// <summary>
		/// Built lazily by Attributes and never rebuilt.
		/// </summary>
		private Dictionary<String, object> _attributes = null;
		
		public LinkedList<SMFile> Files()
		{
			return this._files;
		}
		
		/// <summary>
		/// The dictionary is built once and cached, so field changes made after the first call are
		/// not reflected. Enums are stored as strings, and ports and flags as boxed values. IMAP or
		/// POP3 keys appear only for those types, DaysUntilExpiration only when expireMail is true,
		/// and default folder paths only when non-null.
		/// </summary>
		public Dictionary<String, object> Attributes()
		{
			if (this._attributes != null)
				return this._attributes;
			
			this._attributes = new Dictionary<String, object>();
			
			this._attributes["AccountName"] = this.accountName;
			this._attributes["DisplayName"] = this.displayName;
			this._attributes["EmailAddress"] = this.emailAddress;
			this._attributes["AccountSource"] = this.accountSource.ToString();
			this._attributes["AccountType"] = this.accountType.ToString();
			
			this._attributes["IncomingServer"] = this.incomingMailServer;
			this._attributes["IncomingUsername"] = this.incomingUsername;
			this._attributes["IncomingPort"] = this.incomingPort;
			this._attributes["IncomingUseSSL"] = this.incomingUseSSL;
			this._attributes["IncomingUseTLS"] = this.incomingUseTLS;
			this._attributes["IncomingAuthMethod"] = this.incomingAuthentication.ToString();
			
			if (accountType == MailAccountType.IMAP)
			{
				this._attributes["CheckForNewMail"] = this.checkForNewMail;
				this._attributes["RootIMAPFolder"] = this.rootIMAPFolder;
			}
			else if (accountType == MailAccountType.POP3)
			{
				this._attributes["LeaveMailOnServer"] = this.leaveMailOnServer;
				if (this.expireMail)
					this._attributes["DaysUntilExpiration"] = this.daysUntilExpiration;
			}
			
			this._attributes["OutgoingServer"] = this.outgoingMailServer;
			this._attributes["OutgoingUsername"] = this.outgoingMailUsername;
			this._attributes["OutgoingPort"] = this.outgoingPort;
			this._attributes["OutgoingUseSSL"] = this.outgoingUseSSL;
			this._attributes["OutgoingUseTLS"] = this.outgoingUseTLS;
			this._attributes["OutgoingAuthMethod"] = this.outgoingAuthentication.ToString();
			
			if (this.defaultInboxPath != null)
				this._attributes["DefaultInboxPath"] = this.defaultInboxPath;
			if (this.defaultDraftboxPath != null)
				this._attributes["DefaultDraftboxPath"] = this.defaultDraftboxPath;
			if (this.defaultOutboxPath != null)
				this._attributes["DefaultOutboxPath"] = this.defaultOutboxPath;
			if (this.defaultSentboxPath != null)
				this._attributes["DefaultSentboxPath"] = this.defaultSentboxPath;
			if (this.defaultJunkboxPath != null)
				this._attributes["DefaultJunkboxPath"] = this.defaultJunkboxPath;
			if (this.defaultTrashboxPath != null)
				this._attributes["DefaultTrashboxPath"] = this.defaultTrashboxPath;
			
			this._attributes["SourceMailClient"] = this.GetSourceMailClientName();
			
			// The root URL components are "mail", the source enum's name and the account name,
			// encoded for the owner. A null accountName is passed through as given.
			String[] url = { "mail", this.accountSource.ToString(), this.accountName };
			String rootUrl = SMArchives.SMFile.EncodedArchiveURLString(this.ownerShortname, url, null);
			this._attributes["RootURL"] = rootUrl;
			
			return this._attributes;
		}

		/// <summary>
		/// Columns read from each message-store table, keyed by column ID. Each object array pairs
		/// a label with a type string and is handed to ValuesAtCurrent. The row loop below matches
		/// 267 for the UIDL and 272 for the account file.
		/// </summary>
		static private Dictionary<String, Dictionary<int, object[]>> sMessagestoreTableNameToColumnInfo = 
			new Dictionary<String, Dictionary<int, object[]>>()
		{
			{
				"Messages",
				new Dictionary<int, object[]>()
				{
					{ 267, new object[] { "POP3 UIDL", "wide" } },
					{ 272, new object[] { "Account File", "char" } }
				}
			}
		};
		
		/// <summary>
		/// Static cache mapping message-store path to account file name to that account's UIDLs. It
		/// is shared by all instances and never cleared here, so after a successful load a store is
		/// read at most once per process.
		/// </summary>
		static private Dictionary<String, Dictionary<String, LinkedList<String>>> sMessageAttributesByFilePath = 
			new Dictionary<String, Dictionary<String, LinkedList<String>>>();

		/// <summary>
		/// Finds the message store two folders above the account file and returns the UIDLs
		/// recorded for it. Example: C:\P\Mail\Acct\x.oeaccount gives basePath C:\P\Mail\Acct and
		/// tail C:\P\Mail, which is searched for *.MSMessageStore. With fewer than two backslashes,
		/// LastIndexOf returns -1 and Substring throws. outUidls receives the cached list itself,
		/// not a copy.
		/// </summary>
		static public Boolean GetMessageAttributesForAccount(String accountFileName, ref LinkedList<String> outUidls)
		{
			var lastComponent = Strings.LastComponentWithDelimiter(accountFileName, @"\");
			var basePath = accountFileName.Substring(0, accountFileName.LastIndexOf(@"\"));
			
			var tail = basePath.Substring(0, basePath.LastIndexOf(@"\"));
			
			String[] files = Directory.GetFiles(tail, "*.MSMessageStore");
			if (files.Length <= 0)
			{
				SMLogging.Log("No MSMessageStores found in '{0}'", tail);
				return false;
			}
			
			// When several stores exist, only the first one returned is used.
			var databasePath = files[0];
			
			// Cache hit: no database access. An account with no rows gets a fresh empty list that
			// is not stored in the cache.
			if (sMessageAttributesByFilePath.ContainsKey(databasePath))
			{
				if (sMessageAttributesByFilePath[databasePath].ContainsKey(lastComponent))
					outUidls = sMessageAttributesByFilePath[databasePath][lastComponent];
				else 
					outUidls = new LinkedList<string>();
				
				return true;
			}
			
			var eseDatabase = new ESEWrapper(databasePath);
			
			var buffSize = 8192;
			// On failure nothing is cached, so a later call tries the database again.
			if (!File.Exists(databasePath) || !eseDatabase.Initialize(buffSize))
			{
				SMLogging.Log("Unable to load '{0}', message attributes will be unavailable", databasePath);
				return false;
			}
			
			// The cache entry is created before any table opens. If the table then fails to open,
			// the empty entry stays and later calls get empty lists without retrying.
			sMessageAttributesByFilePath[databasePath] = new Dictionary<String, LinkedList<String>>();
			
			foreach (var tableName in sMessagestoreTableNameToColumnInfo.Keys)
			{
				if (!eseDatabase.OpenTable(tableName)) 
				{
					SMLogging.Log("Unable to load {0} table from '{1}', message attributes will be unavailable", tableName, databasePath);
					continue;
				}
				
				LinkedList<ESEValue> values = null;
				// ValuesAtCurrent reads the current row into values. The loop ends when it returns
				// false or when AdvanceColumn cannot move on, and values is reset to null before
				// each next read.
				while (eseDatabase.ValuesAtCurrent(ref values, sMessagestoreTableNameToColumnInfo[tableName]))
				{
					if (values != null)
					{
						String accountFile = null, uidl = null;
						foreach (var value in values)
						{
							if (value.ColumnID == 267 && value.String != null)
								uidl = value.String;
							else if (value.ColumnID == 272 && value.String != null)
								accountFile = value.String;
						}
						
						// An account file seen with no UIDL still gets an empty list. Repeated
						// rows append to the same list, so duplicate UIDLs are kept.
						if (accountFile != null && !sMessageAttributesByFilePath[databasePath].ContainsKey(accountFile))
							sMessageAttributesByFilePath[databasePath].Add(accountFile, new LinkedList<string>());
						
						if (uidl != null && accountFile != null)
							sMessageAttributesByFilePath[databasePath][accountFile].AddLast(uidl);
					}
					
					// Scoot along to the next row (or don't)
					if (!eseDatabase.AdvanceColumn()) 
						break;
					
					values = null;
				}
				
				eseDatabase.CloseTable();
			}
			
			// The database is released after all tables are read, and the result then comes from
			// the cache.
			eseDatabase.Uninitialize();
			
			if (sMessageAttributesByFilePath[databasePath].ContainsKey(lastComponent))
				outUidls = sMessageAttributesByFilePath[databasePath][lastComponent];
			else
				outUidls = new LinkedList<string>();
			
			return true;
		}
		#endregion
	}
}
