/*
 * Builds a fake machine per test with MachineLayout, writes a user's files and registry values
 * under that user's SID, and checks what each profile component collects from them. AddressBook
 * merges an address-book plist and .contact files into one Contacts.plist, and Bookmarks turns
 * browser favorites and databases into one plist per browser. Calendars finds Windows Calendar
 * files, and UserSettings maps registry values to named attributes. The helpers read an archived
 * SMFile back as bytes or as a deserialized plist, and they walk bookmark trees through their
 * Children arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SMArchives;
using SMProfiles;
using SMProfiles.Users_and_Components.Address_Book;
using SMProfiles.Users_and_Components.Calendars_etc;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class UserDataTests
	{
		/// <summary>
		/// Native SQLite calls build a Firefox places database; strings are passed as
		/// NUL-terminated UTF-8 bytes, and 0 is SQLite's success code.
		/// </summary>
		[DllImport("sqlite3")] static extern int sqlite3_open(byte[] path, out IntPtr db);
		[DllImport("sqlite3")] static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, IntPtr error);
		[DllImport("sqlite3")] static extern int sqlite3_close(IntPtr db);

		// A places.sqlite with the menu root (folder 2) holding a link, a place: query and a folder
		// with a link.
		static void MakePlaces(string path)
		{
			IntPtr db;
			Assert.Equal(0, sqlite3_open(Encoding.UTF8.GetBytes(path + "\0"), out db));
			// Bookmark type 1 is a link whose fk points into moz_places, and type 2 is a folder;
			// parent and position shape the tree, so Inner (13) sits inside Folder (12).
			string sql = "CREATE TABLE moz_bookmarks_roots (root_name TEXT, folder_id INTEGER);"
				+ "CREATE TABLE moz_bookmarks (id INTEGER, type INTEGER, fk INTEGER, parent INTEGER, position INTEGER, title TEXT);"
				+ "CREATE TABLE moz_places (id INTEGER, url TEXT, title TEXT);"
				+ "INSERT INTO moz_bookmarks_roots VALUES ('menu', 2);"
				+ "INSERT INTO moz_bookmarks VALUES (10, 1, 100, 2, 0, 'Example'), (11, 1, 101, 2, 1, 'Smart'), (12, 2, NULL, 2, 2, 'Folder'), (13, 1, 102, 12, 0, 'Inner');"
				+ "INSERT INTO moz_places VALUES (100, 'http://example.com/', 'Example'), (101, 'place:sort=8', 'Smart'), (102, 'http://inner.example/', 'Inner');";
			Assert.Equal(0, sqlite3_exec(db, Encoding.UTF8.GetBytes(sql + "\0"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
			sqlite3_close(db);
		}

		static byte[] Read(SMFile file)
		{
			// The buffer is sized by GetFileSize, and the whole file is read in a single
			// ReadStream call between OpenStream and CloseStream.
			byte[] data = new byte[file.GetFileSize()];
			file.OpenStream();
			file.ReadStream(ref data, 0, data.Length);
			file.CloseStream();
			return data;
		}

		static Dictionary<string, object> Plist(SMFile file) { return (Dictionary<string, object>)PListDeserialization.Deserialize(Read(file)); }

		static List<Dictionary<string, object>> Children(Dictionary<string, object> node)
		{
			// Children arrays deserialize as object[], so each element is cast back to a
			// dictionary; a node without the key throws KeyNotFoundException.
			return ((object[])node["Children"]).Cast<Dictionary<string, object>>().ToList();
		}

		[Fact]
		public void ContactsFromTheAddressBookAndWindowsContacts()
		{
			using (var machine = new MachineLayout()) {
				string sid = machine.AddUser("dave", false);
				string home = machine.Home("dave");
				// The .wab file holds a plist in which single values, multi-valued lists and their
				// labels are kept as parallel dictionaries.
				machine.File(home + @"\AppData\Roaming\Microsoft\Address Book\dave.wab", "<plist version=\"1.0\"><array><dict>"
					+ "<key>single</key><dict><key>First Name</key><string>Wab</string></dict>"
					+ "<key>multi</key><dict><key>Email Addresses</key><array><string>wab@example.com</string></array></dict>"
					+ "<key>labels</key><dict><key>Email Addresses</key><array><string>home</string></array></dict></dict></array></plist>");
				machine.File(home + @"\Contacts\Ann.contact", "<?xml version=\"1.0\"?><c:contact xmlns:c=\"http://schemas.microsoft.com/Contact\">"
					+ "<c:NameCollection><c:Name><c:GivenName>Ann</c:GivenName><c:FamilyName>Lee</c:FamilyName></c:Name></c:NameCollection>"
					+ "<c:EmailAddressCollection><c:EmailAddress><c:Type>SMTP</c:Type><c:Address>ann@example.com</c:Address></c:EmailAddress></c:EmailAddressCollection>"
					+ "<c:PhoneNumberCollection><c:PhoneNumber><c:LabelCollection><c:Label>Voice</c:Label><c:Label>Cellular</c:Label></c:LabelCollection><c:Number>555</c:Number></c:PhoneNumber></c:PhoneNumberCollection>"
					+ "</c:contact>");
				// An unreadable .contact is skipped: the count is two, and only the address-book
				// entry and Ann come through.
				machine.File(home + @"\Contacts\Broken.contact", "not xml");

				var book = new AddressBook(sid, "dave");
				Assert.Equal(2, book.GetContactCount());
				bool cancel = false;
				// Files are read only after PopulateFiles has run, and all contacts end up in one
				// archived file.
				book.PopulateFiles(ref cancel);
				var file = book.Files().Single();
				Assert.Equal("x-migration://user.dave.contacts/Contacts.plist", file.GetArchivePath());
				var contacts = ((object[])PListDeserialization.Deserialize(Read(file))).Cast<Dictionary<string, object>>().ToList();
				var wab = contacts.Single(c => (string)c["type"] == "WindowsAddressBook");
				Assert.Equal("Wab", ((Dictionary<string, object>)wab["single"])["First Name"]);
				Assert.Equal(new object[] { "home" }, (object[])((Dictionary<string, object>)wab["labels"])["Email Addresses"]);
				var ann = contacts.Single(c => (string)c["type"] == "WindowsContact");
				// GivenName and FamilyName map to First and Last Name. The email Type becomes that
				// address's label, and several phone labels are joined with commas into one label.
				Assert.Equal("Lee", ((Dictionary<string, object>)ann["single"])["Last Name"]);
				Assert.Equal(new object[] { "ann@example.com" }, (object[])((Dictionary<string, object>)ann["multi"])["Email Addresses"]);
				Assert.Equal(new object[] { "SMTP" }, (object[])((Dictionary<string, object>)ann["labels"])["Email Addresses"]);
				Assert.Equal(new object[] { "Voice,Cellular" }, (object[])((Dictionary<string, object>)ann["labels"])["Phone Number"]);
			}
		}

		[Fact]
		public void BookmarksOfEachBrowser()
		{
			using (var machine = new MachineLayout()) {
				string sid = machine.AddUser("erin", false);
				string home = machine.Home("erin");
				// Registers the Favorites shell folder as an expandable %USERPROFILE% path.
				using (RegistryKey key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
					key.SetValue("Favorites", @"%USERPROFILE%\Favorites", RegistryValueKind.ExpandString);
				// Site has both URL and BASEURL and keeps URL. Base has only a BASEURL, in a
				// [DEFAULT] section, and falls back to it. None has neither and gets no URLString.
				machine.File(home + @"\Favorites\Site.url", "[InternetShortcut]\r\nBASEURL=http://base.example/\r\nURL=http://site.example/\r\n");
				machine.File(home + @"\Favorites\Base.url", "[DEFAULT]\r\nBASEURL=http://base.example/\r\n");
				machine.File(home + @"\Favorites\None.url", "[InternetShortcut]\r\n");
				// A subfolder becomes a node with Children instead of a URIDictionary.
				machine.File(home + @"\Favorites\Sub\Inner.url", "[InternetShortcut]\r\nURL=http://inner.example/\r\n");
				machine.File(home + @"\AppData\Roaming\Apple Computer\Safari\Bookmarks.plist", "<plist version=\"1.0\"><dict/></plist>");
				string firefox = home + @"\AppData\Roaming\Mozilla\Firefox";
				// One profile with a relative path that leads to the places database built below.
				machine.File(firefox + @"\profiles.ini", "[General]\r\nStartWithLastProfile=1\r\n\r\n[Profile0]\r\nName=default\r\nIsRelative=1\r\nPath=Profiles/abc.default\r\n");
				machine.File(firefox + @"\Profiles\abc.default\prefs.js", "");
				MakePlaces((firefox + @"\Profiles\abc.default\places.sqlite").Replace('\\', '/'));
				// This spartan.edb holds a plist whose Favorites entries map numbered keys to
				// UTF-16 data, 1 for the title and 2 for the URL. The second entry has an empty
				// URL and a key 3, and it yields no bookmark, as the single Edge result shows.
				machine.File(home + @"\AppData\Local\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\DataStore\Data\nouser1\x\DBStore\spartan.edb",
					"<plist version=\"1.0\"><dict><key>Favorites</key><array>"
					+ "<dict><key>1</key><data>" + Convert.ToBase64String(Encoding.Unicode.GetBytes("Edge site")) + "</data><key>2</key><data>" + Convert.ToBase64String(Encoding.Unicode.GetBytes("http://edge.example/")) + "</data></dict>"
					+ "<dict><key>1</key><data>" + Convert.ToBase64String(Encoding.Unicode.GetBytes("A folder")) + "</data><key>2</key><data></data><key>3</key><data>MQ==</data></dict>"
					+ "</array></dict></plist>");

				// Archive files are keyed by the last component of their archive path; there are
				// four, one each for Internet Explorer, Safari, Firefox and Edge.
				var files = new Bookmarks("erin", sid).Files().ToDictionary(f => f.GetArchivePath().LastComponentWithDelimiter("/"));
				Assert.Equal(4, files.Count);

				var ie = Plist(files[SMProfiles.Resources.Localizable.IEPLIST]);
				var leaves = Children(ie).Where(l => l.ContainsKey("URIDictionary")).ToList();
				Assert.False(leaves.Single(l => ((string)((Dictionary<string, object>)l["URIDictionary"])["title"]).EndsWith("None")).ContainsKey("URLString"));
				Assert.Equal("http://site.example/", leaves.Single(l => ((string)((Dictionary<string, object>)l["URIDictionary"])["title"]).EndsWith("Site"))["URLString"]);
				Assert.Equal("http://base.example/", leaves.Single(l => ((string)((Dictionary<string, object>)l["URIDictionary"])["title"]).EndsWith("Base"))["URLString"]);
				Assert.Equal("http://inner.example/", Children(Children(ie).Single(l => l.ContainsKey("Children")))[0]["URLString"]);

				Assert.True(files.ContainsKey("Safari.plist"));

				// The Firefox plist has one top node, the menu root named in moz_bookmarks_roots,
				// titled FIREFOXMENU.
				var menu = Children(Plist(files[SMProfiles.Resources.Localizable.FIREFOXPLIST])).Single();
				Assert.Equal(SMProfiles.Resources.Localizable.FIREFOXMENU, menu["Title"]);
				var items = Children(menu);
				// The menu root has three children, but two come out: the place: query is dropped,
				// so the link is first and the folder second.
				Assert.Equal(2, items.Count);
				Assert.Equal("http://example.com/", items[0]["URLString"]);
				Assert.Equal("Folder", items[1]["Title"]);
				Assert.Equal("http://inner.example/", Children(items[1])[0]["URLString"]);

				var edge = Children(Plist(files[SMProfiles.Resources.Localizable.EDGEPLIST]));
				Assert.Equal("http://edge.example/", edge.Single()["URLString"]);

				// With two profiles, each becomes a folder named after it.
				machine.File(firefox + @"\profiles.ini", "[Profile0]\r\nName=one\r\nIsRelative=1\r\nPath=Profiles/abc.default\r\n\r\n[Profile1]\r\nName=two\r\nIsRelative=1\r\nPath=Profiles/abc.default\r\n");
				var both = Plist(new Bookmarks("erin", sid).Files().Single(f => f.GetArchivePath().EndsWith(SMProfiles.Resources.Localizable.FIREFOXPLIST)));
				Assert.Equal(new[] { "one", "two" }, Children(both).Select(p => (string)p["Title"]));
				// One profile without its places database gives no Firefox file.
				machine.File(firefox + @"\profiles.ini", "[Profile0]\r\nName=gone\r\nIsRelative=1\r\nPath=Profiles/gone\r\n");
				Assert.DoesNotContain(new Bookmarks("erin", sid).Files(), f => f.GetArchivePath().EndsWith(SMProfiles.Resources.Localizable.FIREFOXPLIST));
			}
		}

		[Fact]
		public void CalendarSetOfWindowsCalendar()
		{
			using (var machine = new MachineLayout()) {
				string sid = machine.AddUser("fay", false);
				// A Windows Calendar folder holding one empty calendar file.
				machine.File(machine.Home("fay") + @"\AppData\Local\Microsoft\Windows Calendar\Calendars\Home.ics", "BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n");
				var set = Calendars.AllCalendarsForUser("fay", sid).Single();
				Assert.Equal("calendars from Windows Calendar", set.CalendarSource());
				// as the profiler wraps it: populated once, its size counted once
				var component = new BackedComponent("CalendarSet", set.CalendarSource(), set, true);
				// The size is the byte length of Home.ics: 17 bytes for BEGIN:VCALENDAR with CRLF
				// plus 15 for END:VCALENDAR with CRLF, 32 in all.
				Assert.Equal(32UL, (ulong)component.DictionaryRepresentation()["size"]);
				bool cancel = false;
				set.PopulateFiles(ref cancel);
				// The source shows up lowercased in the archive path, and the file keeps its own
				// name.
				Assert.Equal("x-migration://user.fay.calendars.windows calendar/Home.ics", set.Files().Single().GetArchivePath());

				// A cancelled or failed population is finished by the next call.
				string folder = machine.Home("fay") + @"\AppData\Local\Microsoft\Windows Calendar\Calendars";
				var later = new BackedComponent("CalendarSet", "later", Calendars.AllCalendarsForUser("fay", sid).Single(), false);
				cancel = true;
				// A cancelled population reports a size of 0.
				Assert.Equal(0UL, later.Populate(ref cancel));
				// Moving the Calendars folder away makes the next Populate throw; moving it back
				// lets a third call finish and report 32.
				System.IO.Directory.Move(folder, folder + "2");
				cancel = false;
				Assert.ThrowsAny<Exception>(() => later.Populate(ref cancel));
				System.IO.Directory.Move(folder + "2", folder);
				// Runs on a task with a five-second wait, so a hang fails the assertion instead of
				// blocking the test run.
				Assert.True(System.Threading.Tasks.Task.Run(() => later.Populate(ref cancel) == 32UL).Wait(5000));
				// A user with no Windows Calendar folder gets no calendar sets.
				Assert.Empty(Calendars.AllCalendarsForUser("gus", machine.AddUser("gus", false)));
			}
		}

		[Fact]
		public void UserSettingsFromTheHive()
		{
			using (var machine = new MachineLayout()) {
				// hal gets named settings, while ida gets only coded or fallback values, so the
				// two users exercise the two paths.
				string named = machine.AddUser("hal", false), coded = machine.AddUser("ida", false);
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Control Panel\International")) {
					// LocaleName fr-FR becomes User Locale fr_FR, and the three-letter sLanguage
					// DEU becomes User Language de.
					key.SetValue("LocaleName", "fr-FR");
					key.SetValue("sLanguage", "DEU");
				}
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Control Panel\Keyboard"))
					key.SetValue("KeyboardDelay", "2");
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Keyboard Layout\Preload")) {
					// Preload layout IDs map to culture names: 00000409 to en-US, and 0001040c,
					// whose low word is 040c, to fr-FR.
					key.SetValue("1", "00000409");
					key.SetValue("2", "0001040c");
				}
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Control Panel\Mouse"))
					key.SetValue("SwapMouseButtons", "1");
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Control Panel\Desktop"))
					key.SetValue("ScreenSaveActive", "1");
				using (RegistryKey key = Registry.Users.CreateSubKey(named + @"\Software\Microsoft\Internet Explorer\Main"))
					key.SetValue("Start Page", "http://home.example/");
				// This key is under HKLM and not in the user's hive, so the finally block deletes
				// it itself.
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users\" + named)) {
					key.SetValue("Parental Controls On", 1, RegistryValueKind.DWord);
					using (RegistryKey web = key.CreateSubKey(@"Web")) {
						web.SetValue("Filter On", 1, RegistryValueKind.DWord);
						// Filter Level 1 shows up as Browse Whitelist Only. Override values 1 and
						// 2 put a site on the whitelist and the blacklist respectively.
						web.SetValue("Filter Level", 1, RegistryValueKind.DWord);
						using (RegistryKey overrides = web.CreateSubKey("Overrides")) {
							overrides.SetValue("good.example", 1, RegistryValueKind.DWord);
							overrides.SetValue("bad.example", 2, RegistryValueKind.DWord);
						}
					}
				}
				using (RegistryKey key = Registry.Users.CreateSubKey(coded + @"\Control Panel\International"))
					key.SetValue("Locale", "00000407");
				using (RegistryKey key = Registry.Users.CreateSubKey(coded + @"\Control Panel\Desktop"))
					key.SetValue("PreferredUILanguages", new[] { "pt-BR" }, RegistryValueKind.MultiString);
				using (RegistryKey key = Registry.Users.CreateSubKey(coded + @"\Software\Clients\StartMenuInternet"))
					key.SetValue("", "firefox.exe");
				using (RegistryKey key = Registry.Users.CreateSubKey(coded + @"\Software\Microsoft\Internet Explorer\Main"))
					key.SetValue("Start Page", "http://ignored.example/");
				try {
					var settings = new UserSettings();
					Assert.True(settings.InitWithShortnameAndSID("hal", named));
					var a = settings.Attributes();
					Assert.Equal("fr_FR", a["User Locale"]);
					Assert.Equal("de", a["User Language"]);
					Assert.Equal(750, a["Keyboard Delay Millis"]);
					Assert.Equal(new List<string> { "en-US", "fr-FR" }, a["Keyboard Layouts"]);
					Assert.Equal(true, a["Mouse Is Left Handed"]);
					Assert.Equal(true, a["Screen Saver Active"]);
					Assert.Equal("http://home.example/", a["Browser Homepage"]);
					Assert.Equal(true, a["Parental Controls Enabled"]);
					Assert.Equal(true, a["Browse Whitelist Only"]);
					Assert.Equal(new List<string> { "good.example" }, a["Browser Whitelist"]);
					Assert.Equal(new List<string> { "bad.example" }, a["Browser Blacklist"]);

					settings = new UserSettings();
					Assert.True(settings.InitWithShortnameAndSID("ida", coded));
					a = settings.Attributes();
					Assert.Equal("de_DE", a["User Locale"]);
					Assert.Equal("pt_BR", a["User Language"]);
					Assert.False(a.ContainsKey("Browser Homepage"));
					// An unknown SID makes InitWithShortnameAndSID return false.
					Assert.False(new UserSettings().InitWithShortnameAndSID("nobody", "S-1-5-21-0-0"));
				} finally {
					Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users\" + named, false);
				}
			}
		}
	}
}
