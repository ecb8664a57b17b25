using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SMArchives;
using SMOESupport;
using SMProfiles.Resources;
using SMProfiles.Users_and_Components.Mail;
using SMUtilities;

namespace SMProfiles
{
	/// <summary>
	/// An account of Windows Mail, read from its .oea file; a POP3 account's messages are the
	/// Local Folders' messages sent from or to its address.
	/// </summary>
	public class WindowsMailAccount : MailAccount
	{
		protected string _accountPath;

		public WindowsMailAccount(string shortname) : base(shortname) { }

		public static string GetBasepathForShortnameAndSid(string shortname, string sid)
		{
			return UserProfile._HomeDirectoryForUser(shortname, sid) + SystemProfile.AppSupportDirectoryForPlatform() + @"\Microsoft\Windows Mail";
		}

		/// <summary>
		/// The product name while the client runs; null means migration may proceed.
		/// </summary>
		public static string CriticalConflictName()
		{
			return IsRunning("winmail") ? Localizable.WINDOWS_MAIL : null;
		}

		public static string RecommendedConflictName()
		{
			return null;
		}

		internal static bool IsRunning(string processName)
		{
			foreach (Process process in Process.GetProcesses())
				if (process.ProcessName.ToLower().Equals(processName)) return true;
			return false;
		}

		/// <summary>
		/// False when the file can't be read or is no POP3 or IMAP mail account.
		/// </summary>
		public bool InitWithAccountPath(string accountPath)
		{
			AccountFile file = AccountFile.Load(accountPath);
			if (file == null)
				return false;
			// The message store lookup splits the path at backslashes.
			_accountPath = accountPath.Replace('/', '\\');
			_files = new LinkedList<SMFile>();
			accountSource = Source();
			accountName = (string)file.GetValue("Account Name", null);
			string prefix;
			if (file.GetValue("IMAP Server", null) != null) {
				accountType = MailAccountType.IMAP;
				prefix = "IMAP";
				checkForNewMail = (int)file.GetValue("IMAP Polling", 0) != 0;
				rootIMAPFolder = (string)file.GetValue("IMAP Root Folder", null);
			} else if (file.GetValue("POP3 Server", null) != null) {
				accountType = MailAccountType.POP3;
				prefix = "POP3";
				leaveMailOnServer = (int)file.GetValue("Leave Mail On Server", 0) != 0;
				expireMail = (int)file.GetValue("Remove When Expired", 0) != 0;
				daysUntilExpiration = (int)file.GetValue("Expire Days", 0);
			} else {
				return false;
			}
			incomingMailServer = (string)file.GetValue(prefix + " Server", null);
			incomingUsername = (string)file.GetValue(prefix + " User Name", null);
			incomingUseSSL = (int)file.GetValue(prefix + " Secure Connection", 0) != 0;
			incomingPort = NonstandardPort((int)file.GetValue(prefix + " Port", -1), prefix == "IMAP" ? new[] { 143, 993 } : new[] { 110, 995 });
			incomingAuthentication = Authentication((int)file.GetValue(prefix + " Use Sicily", 0), incomingUsername, MailAuthenticationMethod.None);

			emailAddress = (string)file.GetValue("SMTP Email Address", null);
			displayName = (string)file.GetValue("SMTP Display Name", null);
			outgoingMailServer = (string)file.GetValue("SMTP Server", null);
			outgoingMailUsername = (string)file.GetValue("SMTP User Name", null);
			if ("".Equals(outgoingMailUsername)) outgoingMailUsername = incomingUsername;
			outgoingUseSSL = (int)file.GetValue("SMTP Secure Connection", 0) != 0;
			outgoingPort = NonstandardPort((int)file.GetValue("SMTP Port", -1), new[] { 25, 465, 587 });
			outgoingAuthentication = Authentication((int)file.GetValue("SMTP Use Sicily", 0), outgoingMailUsername, incomingAuthentication);
			return true;
		}

		// As Outlook Express keeps them: standard ports are left at -1 (the default applies).
		private static int NonstandardPort(int port, int[] standard)
		{
			return Array.IndexOf(standard, port) >= 0 ? -1 : port;
		}

		// Sicily is NTLM; "use the incoming settings" copies those; a user name means a password.
		private static MailAuthenticationMethod Authentication(int sicily, string username, MailAuthenticationMethod incoming)
		{
			MailAuthenticationMethod method = MailAuthenticationMethod.None;
			if (sicily == (int)SicilySetting.Sicily) method = MailAuthenticationMethod.NTLM;
			else if (sicily == (int)SicilySetting.UseIMAPOrPopSettings) method = incoming;
			if (username != null && method == MailAuthenticationMethod.None) method = MailAuthenticationMethod.Password;
			return method;
		}

		private static readonly char[] sSeparators = { '\\', '/' };

		// The folder of a path, whichever separator it uses.
		protected static string Parent(string path)
		{
			return path.Substring(0, Math.Max(0, path.LastIndexOfAny(sSeparators)));
		}

		protected virtual MailAccountSource Source() { return MailAccountSource.WindowsMail; }

		public override string GetSourceMailClientName() { return "Windows Mail Accounts"; }

		public override string DisplayName()
		{
			return String.Format(Localizable.FROM_WINDOWS_MAIL, accountName) + String.Format(" ({0})", accountType);
		}

		/// <summary>
		/// Once; IMAP accounts add no files.
		/// </summary>
		public override void PopulateFiles(ref bool cancel)
		{
			if (_populated || accountType != MailAccountType.POP3) return;
			_populated = true;
			string localFolders = Parent(Parent(_accountPath)) + @"\Local Folders";
			if (!Directory.Exists(localFolders)) return;
			WindowsLiveMailCache cache = new WindowsLiveMailCache(emailAddress);
			cache.MapFilesAtPath(localFolders, ref cancel);
			foreach (WLMessage message in cache.AllMessages) {
				if (cancel) return;
				if (OEManager.HeaderFields(message.RealFilePath, new[] { "from", "to", "cc", "delivered-to" }).IndexOf(emailAddress ?? "\0", StringComparison.OrdinalIgnoreCase) >= 0)
					AddMessage(message, null);
			}
		}

		/// <summary>
		/// The message as an .emlx file in its folder's mailbox.
		/// </summary>
		internal void AddMessage(WLMessage message, string remoteID)
		{
			SMFile text = new WindowsTextFile(new SMFileSystemFile(message.RealFilePath, message.RealFilePath));
			string name = message.RealFilePath.Substring(message.RealFilePath.LastIndexOfAny(sSeparators) + 1);
			string path = message.FolderPath + "/" + Path.GetFileNameWithoutExtension(name) + ".emlx";
			string url = SMFile.EncodedArchiveURLString(ownerShortname, new[] { "mail", accountSource.ToString(), accountName }, path);
			_files.AddLast(new SMEmlxFile(text, null, remoteID, url));
		}
	}

	/// <summary>
	/// An account of Windows Live Mail, read from its .oeaccount file; a POP3 account's messages
	/// are those in its folder, and the UIDLs the message store holds for it go with them.
	/// </summary>
	public class WindowsLiveMailAccount : WindowsMailAccount
	{
		public WindowsLiveMailAccount(string shortname) : base(shortname) { }

		public static new string CriticalConflictName()
		{
			return IsRunning("wlmail") ? Localizable.WINDOWS_LIVE_MAIL : null;
		}

		public static new string RecommendedConflictName()
		{
			return null;
		}

		protected override MailAccountSource Source() { return MailAccountSource.WindowsLiveMail; }

		public override string GetSourceMailClientName() { return "Windows Live Mail Accounts"; }

		public override string DisplayName()
		{
			return String.Format(Localizable.FROM_WINDOWS_LIVE_MAIL, accountName) + String.Format(" ({0})", accountType);
		}

		public override void PopulateFiles(ref bool cancel)
		{
			if (_populated || accountType != MailAccountType.POP3) return;
			_populated = true;
			WindowsLiveMailCache cache = new WindowsLiveMailCache(emailAddress);
			cache.MapFilesAtPath(Parent(_accountPath), ref cancel);
			foreach (WLMessage message in cache.AllMessages) {
				if (cancel) return;
				AddMessage(message, null);
			}
			LinkedList<string> uidls = null;
			if (GetMessageAttributesForAccount(_accountPath, ref uidls) && uidls.Count > 0) {
				string url = SMFile.EncodedArchiveURLString(ownerShortname, new[] { "mail", accountSource.ToString(), accountName }, "UIDLs.plist");
				_files.AddLast(new SMPlistFile(PListSerialization.SerializeToBytes(new List<string>(uidls), false), url));
			}
		}
	}
}
