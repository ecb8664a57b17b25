using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using SMArchives;
using SMOESupport;
using SMProfiles;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class MailTests
	{
		/// <summary>
		/// This is appended to a user's SID under HKEY_USERS; the Outlook account values below are
		/// written here.
		/// </summary>
		const string Profiles = @"\Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000001";

		/// <summary>
		/// The arguments alternate name, value. Spaces in names become underscores ("Account Name"
		/// gives &lt;Account_Name&gt;). A value starting with 0x is written as DWORD with only its
		/// digits, so "0x0000006e" gives 0000006e.
		/// </summary>
		static string AccountXml(params string[] pairs)
		{
			var xml = new StringBuilder("<?xml version=\"1.0\"?>\n<MessageAccount>\n");
			for (int i = 0; i < pairs.Length; i += 2) {
				bool dword = pairs[i + 1].StartsWith("0x");
				xml.AppendFormat("\t<{0} type=\"{1}\">{2}</{0}>\n", pairs[i].Replace(' ', '_'), dword ? "DWORD" : "SZ", dword ? pairs[i + 1].Substring(2) : pairs[i + 1]);
			}
			return xml.Append("</MessageAccount>\n").ToString();
		}

		/// <summary>
		/// Lines end in CRLF; the emlx length check converts them to LF before counting.
		/// </summary>
		static string Message(string to, string body) { return "From: x@example.net\r\nTo: " + to + "\r\nSubject: hi\r\n\r\n" + body + "\r\n"; }

		static Dictionary<string, SMFile> Populate(MailAccount account)
		{
			bool cancel = false;
			account.PopulateFiles(ref cancel);
			// Files are keyed by archive path, so two files with the same path would make
			// ToDictionary throw.
			return account.Files().ToDictionary(f => f.GetArchivePath());
		}

		static string Text(SMFile file)
		{
			// The buffer is sized by GetFileSize and filled with a single ReadStream call.
			byte[] data = new byte[file.GetFileSize()];
			file.OpenStream();
			file.ReadStream(ref data, 0, data.Length);
			file.CloseStream();
			return Encoding.UTF8.GetString(data);
		}

		static void ResetOutlookExpress()
		{
			// The cached Outlook Express manager is cleared through reflection, so the next lookup
			// builds it again from the current registry.
			typeof(OEManager).GetField("sSharedManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			Registry.CurrentUser.DeleteSubKeyTree("Identities", false);
		}

		[Fact]
		public void EachClientsAccountsAndMessagesAreRead()
		{
			using (var machine = new MachineLayout()) {
				string sid = machine.AddUser("bob", false);
				string local = machine.Home("bob") + @"\AppData\Local\Microsoft";
				// Windows Mail: a POP3 account, a bad account file, messages in Local Folders
				machine.File(local + @"\Windows Mail\Acct\a.oea", AccountXml("Account Name", "Home", "POP3 Server", "pop.home.net",
					"POP3 User Name", "bob", "POP3 Port", "0x0000006e", "SMTP Server", "smtp.home.net", "SMTP Email Address", "bob@home.net", "SMTP Use Sicily", "0x00000002"));
				// This is not XML and sits outside Acct. Only one Windows Mail account comes out,
				// so it is left out.
				machine.File(local + @"\Windows Mail\Broken\b.oea", "not xml");
				machine.File(local + @"\Windows Mail\Local Folders\Inbox\m1.eml", Message("bob@home.net", "for home"));
				machine.File(local + @"\Windows Mail\Local Folders\Inbox\m2.eml", Message("someone@else.net", "not ours"));
				// Windows Live Mail: POP3 with its UIDLs in the message store, and IMAP
				machine.File(local + @"\Windows Live Mail\Work\w.oeaccount", AccountXml("Account Name", "Work", "POP3 Server", "pop.work.net",
					"POP3 Port", "0x00000456", "Leave Mail On Server", "0x00000001", "POP3 Secure Connection", "0x00000001", "SMTP Email Address", "bob@work.net"));
				machine.File(local + @"\Windows Live Mail\Work\Inbox\w1.eml", Message("bob@work.net", "work"));
				// Under key 267 is "UIDL-1\0" as UTF-16, and under key 272 is "w.oeaccount\0" as
				// ASCII. The Work account's UIDLs.plist comes out as ["UIDL-1"], without the NUL.
				machine.File(local + @"\Windows Live Mail\Mail.MSMessageStore", "<plist version=\"1.0\"><dict><key>Messages</key><array><dict>"
					+ "<key>267</key><data>" + Convert.ToBase64String(Encoding.Unicode.GetBytes("UIDL-1\0")) + "</data>"
					+ "<key>272</key><data>" + Convert.ToBase64String(Encoding.ASCII.GetBytes("w.oeaccount\0")) + "</data></dict></array></dict></plist>");
				machine.File(local + @"\Windows Live Mail\Imap\i.oeaccount", AccountXml("Account Name", "Cloud", "IMAP Server", "imap.cloud.net",
					"IMAP User Name", "bob", "IMAP Root Folder", "INBOX", "IMAP Polling", "0x00000001", "IMAP Use Sicily", "0x00000001", "SMTP Email Address", "bob@cloud.net"));
				// Outlook: strings as UTF-16 binary values, its data file with a message and its UIDL
				using (RegistryKey install = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook\InstallRoot"))
					install.SetValue("Path", @"C:\Office");
				using (RegistryKey key = Registry.Users.CreateSubKey(sid + Profiles)) {
					// Each string is stored as UTF-16 bytes with a trailing NUL, and is read back
					// as plain text ("pop.office.net").
					foreach (var value in new Dictionary<string, string> { { "Account Name", "Office" }, { "Email", "bob@office.net" }, { "POP3 Server", "pop.office.net" }, { "POP3 User", "bob" } })
						key.SetValue(value.Key, Encoding.Unicode.GetBytes(value.Value + "\0"), RegistryValueKind.Binary);
					key.SetValue("POP3 Port", 995, RegistryValueKind.DWord);
				}
				machine.File(local + @"\Outlook\bob@office.net.pst\Inbox\o1.eml", Message("bob@office.net", "office"));
				machine.File(local + @"\Outlook\bob@office.net.pst\Inbox\o1.plist", "<plist version=\"1.0\"><dict><key>UIDL</key><string>OL-1</string><key>read</key><true/></dict></plist>");
				// Outlook Express: the account in the registry, the store root of the current user
				using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Internet Account Manager\Accounts\00000001")) {
					key.SetValue("Connection Type", 3, RegistryValueKind.DWord);
					key.SetValue("Account Name", "Old");
					key.SetValue("POP3 Server", "pop.old.net");
					key.SetValue("POP3 User Name", "bob");
					key.SetValue("SMTP Email Address", "bob@old.net");
				}
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Identities"))
					key.SetValue("Default User ID", "{ID}");
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Identities\{ID}\Software\Microsoft\Outlook Express\5.0"))
					key.SetValue("Store Root", machine.Root + @"/oe");
				machine.File(@"oe\Inbox\e1.eml", Message("bob@old.net", "old"));
				machine.File(@"oe\Inbox\e1.plist", "<plist version=\"1.0\"><dict><key>UIDL</key><string>OE-1</string></dict></plist>");
				// This message is addressed to no account, so only the Orphanage takes it.
				machine.File(@"oe\Inbox\e2.eml", Message("nobody@nowhere.net", "stray"));
				try {
					var accounts = MailAccount.MailAccountsForUser("bob", sid).ToList();
					// The order is Windows Mail, both Live Mail accounts, Outlook, Outlook
					// Express, and the Orphanage last.
					Assert.Equal(new[] { "WindowsMail", "WindowsLiveMail", "WindowsLiveMail", "Outlook", "OutlookExpress5", "Orphanage" },
						accounts.Select(a => a.GetAccountSource().ToString()).ToArray());

					var home = accounts[0].Attributes();
					Assert.Equal("POP3", home["AccountType"]);
					Assert.Equal("pop.home.net", home["IncomingServer"]);
					Assert.Equal(-1, home["IncomingPort"]);
					Assert.Equal("Password", home["IncomingAuthMethod"]);
					// SMTP Use Sicily 0x2 still maps to Password, while IMAP Use Sicily 0x1 maps
					// to NTLM.
					Assert.Equal("Password", home["OutgoingAuthMethod"]);
					var homeFiles = Populate(accounts[0]);
					// (Mono joins the folder found with "/", so only the URL's end is Windows')
					var m1 = homeFiles.Values.Single();
					Assert.EndsWith("Inbox.mbox/Messages/m1.emlx", m1.GetArchivePath());
					Assert.StartsWith("x-migration://user.bob.mail.windowsmail.home/", m1.GetArchivePath());
					// An emlx begins with the byte count of the message after CRLF is turned into
					// LF, then a newline, then the message.
					Assert.StartsWith(Message("bob@home.net", "for home").Replace("\r\n", "\n").Length + "\nFrom:", Text(m1));

					var work = accounts.First(a => a.AccountName() == "Work");
					// Port 0x00000456 reads back as 1110.
					Assert.Equal(1110, work.Attributes()["IncomingPort"]);
					Assert.Equal(true, work.Attributes()["LeaveMailOnServer"]);
					Assert.Equal(true, work.Attributes()["IncomingUseSSL"]);
					var workFiles = Populate(work);
					Assert.Contains(workFiles.Keys, k => k.EndsWith("Inbox.mbox/Messages/w1.emlx"));
					// A POP3 account sends its UIDLs as UIDLs.plist at the root of its URL.
					var uidls = workFiles["x-migration://user.bob.mail.windowslivemail.work/UIDLs.plist"];
					byte[] uidlData = new byte[uidls.GetFileSize()];
					uidls.OpenStream();
					uidls.ReadStream(ref uidlData, 0, uidlData.Length);
					Assert.Equal(new object[] { "UIDL-1" }, (object[])PListDeserialization.Deserialize(uidlData));

					var cloud = accounts.First(a => a.AccountName() == "Cloud").Attributes();
					Assert.Equal("IMAP", cloud["AccountType"]);
					Assert.Equal("INBOX", cloud["RootIMAPFolder"]);
					Assert.Equal(true, cloud["CheckForNewMail"]);
					Assert.Equal("NTLM", cloud["IncomingAuthMethod"]);
					// An IMAP account sends no files.
					Assert.Empty(Populate(accounts.First(a => a.AccountName() == "Cloud")));

					Assert.Equal("pop.office.net", accounts[3].Attributes()["IncomingServer"]);
					// The Outlook message carries the UIDL from its companion .plist.
					Assert.Contains("<string>OL-1</string>", Text(Populate(accounts[3]).Values.Single()));

					Assert.Equal("Inbox.mbox", accounts[4].Attributes()["DefaultInboxPath"]);
					var old = Populate(accounts[4]);
					Assert.Contains("<string>OE-1</string>", Text(old["x-migration://user.bob.mail.outlookexpress5.old/Inbox.mbox/Messages/e1.emlx"]));
					// Only e1 is taken here; e2 goes to the Orphanage.
					Assert.Single(old);
					Assert.Contains("stray", Text(Populate(accounts[5]).Values.Single()));
				} finally {
					// The keys written under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE are removed
					// whether or not an assertion failed.
					ResetOutlookExpress();
					Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office\16.0", false);
				}
			}
		}

		[Fact]
		public void NoAccountsMeansNoOrphanageAndAMissingStoreIsAConflict()
		{
			using (var machine = new MachineLayout()) {
				// The reset comes first, so an Outlook Express manager cached by an earlier test
				// supplies no accounts.
				ResetOutlookExpress();
				string sid = machine.AddUser("carol", false);
				// With no accounts there is no Orphanage either.
				Assert.Empty(MailAccount.MailAccountsForUser("carol", sid));
				Assert.Equal(SMProfiles.Resources.Localizable.OUTLOOK_EXPRESS, OutlookExpressAccount.CriticalConflictName());

				// An Outlook Express POP3 account still loads, with no messages
				using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Internet Account Manager\Accounts\00000001")) {
					key.SetValue("Connection Type", 3, RegistryValueKind.DWord);
					key.SetValue("POP3 Server", "pop.old.net");
					key.SetValue("SMTP Email Address", "carol@old.net");
				}
				var account = new OutlookExpressAccount("carol");
				// It loads without an Account Name or POP3 user name.
				Assert.True(account.InitWithSIDAndAccountNumber(sid, "00000001"));
				// With no store root there are no messages to send.
				Assert.Empty(Populate(account));
			}
		}
	}
}
