using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Peer;
using SMProfiles;
using SMSlingShot.Rocks;
using Xunit;

namespace Tests
{
	public class ProfileTests
	{
		/// <summary>
		/// Casts a deserialized plist node to a dictionary; any other node type throws
		/// InvalidCastException.
		/// </summary>
		static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

		/// <summary>
		/// Returns the first component of the given type, and of the given name when one is passed,
		/// or null when none matches. When a name is passed, every component tried before the match
		/// must carry a "name" key, or the lookup throws.
		/// </summary>
		static Dictionary<string, object> Find(object[] components, string type, string name = null)
		{
			return components.Select(D).FirstOrDefault(c => (string)c["type"] == type && (name == null || (string)c["name"] == name));
		}

		[Fact]
		public void LaidOutMachineIsProfiledAndServedThroughTheRocks()
		{
			using (var machine = new MachineLayout())
			using (var server = new ServerFixture()) {
				string alice = machine.AddUser("alice", true);
				machine.AddUser("bob", false);
				string home = machine.Home("alice");
				// File contents double as sizes: "0123456789" is 10 bytes, "document" 8 and
				// "loose" 5.
				machine.File(home + @"\Music\song.mp3", "0123456789");
				machine.File(home + @"\Pictures\a.jpg", "jpg");
				machine.File(home + @"\Documents\doc.txt", "document");
				machine.File(home + @"\Desktop\note.txt", "n");
				machine.File(home + @"\Stuff\f.txt", "stuff");
				machine.File(home + @"\AppData\Roaming\x.txt", "app data");
				machine.File(home + @"\loose.txt", "loose");
				machine.File(home + @"\setup.exe", "program");
				machine.File(home + @"\.hidden\h.txt", "hidden");
				machine.File(machine.Home("bob") + @"\Documents\b.txt", "bob");
				machine.File(machine.C + @"\Users\Public\shared.txt", "shared");
				machine.File(machine.C + @"\Projects\p.txt", "project");
				machine.File(machine.C + @"\Windows\system.dll", "windows");
				machine.File(machine.C + @"\root.txt", "root");
				machine.File(machine.D + @"\Photos\d.jpg", "photo");

				var peer = server.Paired();
				var info = D(PeerClient.ReadReply(peer.SendRock(SystemInfoRock.ClassRockID(), null)));
				Assert.IsType<object[]>(info["criticalConflicts"]);
				var profile = D(info["profile"]);
				var users = ((object[])profile["users"]).Select(D).ToList();
				Assert.Equal(new[] { "alice", "bob" }, users.Select(u => (string)u["shortname"]));
				Assert.Equal(true, users[0]["isAdministrator"]);
				Assert.Equal(false, users[1]["isAdministrator"]);
				// The display name is expected in upper case, while the short name keeps its case.
				Assert.Equal("ALICE", users[0]["name"]);

				var components = (object[])users[0]["components"];
				Assert.Equal(10L, Find(components, "Music")["size"]);
				Assert.Equal(8L, Find(components, "Documents")["size"]);
				Assert.Null(Find(components, "Movies"));
				// Only loose.txt (5 bytes) is counted as other files; setup.exe, the hidden
				// folder, AppData and Desktop add nothing to that total.
				Assert.Equal(5L, Find(components, "OtherFiles")["size"]);
				var groupings = components.Select(D).Where(c => (string)c["type"] == "FolderGrouping").Select(c => (string)c["name"]).ToList();
				// Of the extra folders only Stuff becomes a grouping; AppData and .hidden do not.
				Assert.Equal(new[] { "Stuff" }, groupings);

				var libraries = (object[])profile["systemLibraries"];
				// Machine-wide sizes are "shared" at 6 bytes, "project" at 7 and "root" at 4.
				// Windows\system.dll is counted neither in OtherFiles nor as a grouping, and
				// Projects is the only grouping.
				Assert.Equal(6L, Find(libraries, "UsersShared")["size"]);
				Assert.Equal(7L, Find(libraries, "FolderGrouping", "Projects")["size"]);
				Assert.Equal(4L, Find(libraries, "OtherFiles")["size"]);
				Assert.Equal(1, libraries.Select(D).Count(c => (string)c["type"] == "FolderGrouping"));
				var drive = Find(libraries, "OtherDisk");
				// The second drive is named "Data (" plus its root; its Photos folder holds the
				// 5-byte "photo".
				Assert.Equal("Data (" + machine.D + ")", drive["name"]);
				Assert.Equal(5L, Find((object[])drive["subcomponents"], "FolderGrouping", "Photos")["size"]);

				// Plist integers come back as long, so the id is unboxed as long.
				long stuffID = (long)Find(components, "FolderGrouping", "Stuff")["id"];
				Assert.Equal(5L, D(PeerClient.ReadReply(peer.SendRock(ComponentSizeRock.ClassRockID(), new Dictionary<string, object> { { "id", stuffID } })))["result"]);
				var archive = (List<KeyValuePair<Dictionary<string, object>, byte[]>>)PeerClient.ReadReply(
					peer.SendRock(ComponentRequestRock.ClassRockID(), new Dictionary<string, object> { { "id", stuffID } }));
				// Entry 0 of the archive carries the owner, and entry 1 carries the file's name
				// and bytes.
				Assert.Equal("alice", archive[0].Key["owner"]);
				Assert.Equal("f.txt", archive[1].Key["name"]);
				Assert.Equal("stuff", System.Text.Encoding.ASCII.GetString(archive[1].Value));

				// Once the peer cancels, every size is 0.
				peer.SendRock(ComponentSizeRock.ClassRockID(), new Dictionary<string, object> { { "cancel", true } });
				Assert.Equal(0L, D(PeerClient.ReadReply(peer.SendRock(ComponentSizeRock.ClassRockID(), new Dictionary<string, object> { { "id", stuffID } })))["result"]);
				server.Drop(peer);
			}
		}

		[Fact]
		public void HiddenAdministratorAndCancelledProfiling()
		{
			const string winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
			using (var machine = new MachineLayout()) {
				machine.AddUser("Administrator", true);
				machine.AddUser("carol", true);
				try {
					// The welcome screen hides the built-in administrator, unless it is listed as shown.
					using (RegistryKey key = Registry.LocalMachine.CreateSubKey(winlogon))
						key.SetValue("LogonType", 1, RegistryValueKind.DWord);
					Assert.Equal(new[] { "carol" }, SystemProfiler.GetCurrentProfile().Users.Select(u => u.Shortname));
					// The profiler is reset before each read that must see a registry change.
					MachineLayout.ResetProfiler();
					using (RegistryKey key = Registry.LocalMachine.CreateSubKey(winlogon + @"\SpecialAccounts\UserList"))
						key.SetValue("Administrator", 1, RegistryValueKind.DWord);
					Assert.Equal(new[] { "Administrator", "carol" }, SystemProfiler.GetCurrentProfile().Users.Select(u => u.Shortname));

					// A value of the wrong type fails one profiling; the next one runs.
					using (RegistryKey key = Registry.LocalMachine.CreateSubKey(winlogon))
						key.SetValue("LogonType", "1");
					MachineLayout.ResetProfiler();
					// A string LogonType, where a DWORD was written above, makes this profiling
					// throw InvalidCastException.
					Assert.Throws<InvalidCastException>(() => SystemProfiler.GetCurrentProfile());
					Registry.LocalMachine.DeleteSubKeyTree(winlogon, false);
					// With the key gone, the next profiling must finish within 10 seconds and must
					// not be left blocked by the failed one.
					Assert.True(Task.Run(() => SystemProfiler.GetCurrentProfile()).Wait(10000));

					// A domain account with a local account's short name is listed beside it.
					machine.AddUser("dave", false);
					// Both forms of dave's entry in wmi.plist are rewritten, the plain domain and
					// name strings and the escaped Domain/Name path. This makes the entry read as
					// CORP and carol in each form.
					string wmi = File.ReadAllText(machine.Root + "/wmi.plist"), domain = Environment.MachineName;
					File.WriteAllText(machine.Root + "/wmi.plist", wmi.Replace("<string>" + domain + "</string><key>Name</key><string>dave<", "<string>CORP</string><key>Name</key><string>carol<")
						.Replace("Domain=&quot;" + domain + "&quot;,Name=&quot;dave&quot;", "Domain=&quot;CORP&quot;,Name=&quot;carol&quot;"));
					MachineLayout.ResetProfiler();
					// The local and the domain carol both appear, and dave no longer does.
					Assert.Equal(new[] { "Administrator", "carol", "carol" }, SystemProfiler.GetCurrentProfile().Users.Select(u => u.Shortname));
				} finally {
					Registry.LocalMachine.DeleteSubKeyTree(winlogon, false);
				}

				MachineLayout.ResetProfiler();
				// Cancelling before Initialize leaves the profile with no users.
				SystemProfiler.ProfilingIsCancelled = true;
				SystemProfiler.Initialize();
				Assert.Empty(SystemProfiler.GetCurrentProfile().Users);
			}
		}

		[Fact]
		public void ITunesTracksOutsideTheLibraryAreAddedAsSparseFiles()
		{
			using (var machine = new MachineLayout()) {
				string music = machine.C + @"\Music";
				// "track" is 5 bytes, which is the 5 in the expected size.
				string elsewhere = machine.File(machine.C + @"\Elsewhere\t.mp3", "track");
				// Track 2 lies on E:, which is not in the drive list, and is expected to yield no
				// file of its own.
				machine.File(music + @"\iTunes\iTunes Music Library.xml", "<plist version=\"1.0\"><dict><key>Tracks</key><dict>"
					+ "<key>1</key><dict><key>Location</key><string>" + new Uri(elsewhere.Replace('\\', '/')).AbsoluteUri + "</string><key>Persistent ID</key><string>PID1</string></dict>"
					+ "<key>2</key><dict><key>Location</key><string>" + new Uri(machine.File("E:/gone.mp3", "x")).AbsoluteUri + "</string><key>Persistent ID</key><string>PID2</string></dict>"
					+ "</dict></dict></plist>");
				var component = new Component("Music", music, false);
				var omit = new List<string>();
				// The only drive passed is machine.C without its last character, in lower case.
				var drives = new List<string> { machine.C.Substring(0, machine.C.Length - 1).ToLower() };
				bool cancel = false;
				component.AddSparseFiles("alice", ref omit, ref drives, ref cancel);
				var files = component.OrderedFiles.ToList();
				Assert.Equal(2, files.Count);
				Assert.Equal("t.mp3", files[0].GetName());
				Assert.Equal("x-migration://user.alice.meta.file/Music/SparseiTunes.plist", files[1].GetArchivePath());
				// The size is the 5-byte track plus the generated SparseiTunes.plist.
				Assert.Equal(5UL + (ulong)files[1].GetFileSize(), (ulong)component.DictionaryRepresentation()["size"]);
				Assert.Equal(new List<string> { "iTunes" }, component.DictionaryRepresentation()["abandonedSparseFileClients"]);
			}
		}
	}
}
