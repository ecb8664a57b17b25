/*
 * Runs a paired peer against the server fixture and checks three rocks. Path info reports size,
 * kind and date for each existing path. Copy path streams a folder tree back as an archive. The
 * log rock sends the current log, deletes it, and lets logging go on in a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peer;
using SMSlingShot.Rocks;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class FileRockTests
	{
		/// <summary>
		/// Casts a reply, or one of its values, to the dictionary form it takes.
		/// </summary>
		static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

		[Fact]
		public void PathInfoCopyPathAndLogRocksAnswerThePeer()
		{
			string dir = Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid());
			Directory.CreateDirectory(Path.Combine(dir, "tree", "sub"));
			File.WriteAllText(Path.Combine(dir, "tree", "a.txt"), "aaaa");
			File.WriteAllText(Path.Combine(dir, "tree", "sub", "b.txt"), "bb");
			string file = Path.Combine(dir, "tree", "a.txt"), tree = Path.Combine(dir, "tree"), missing = Path.Combine(dir, "missing");
			using (var f = new ServerFixture()) {
				var peer = f.Paired();

				var info = D(PeerClient.ReadReply(peer.SendRock(SMPathInfoAction.ClassRockID(),
					new Dictionary<string, object> { { "paths", new[] { file, tree, missing } } })));
				// The missing path is left out, so only the file and the tree are answered.
				Assert.Equal(2, info.Count);
				Assert.Equal(4L, D(info[file])["Size"]);
				Assert.Equal(false, D(info[file])["IsDirectory"]);
				Assert.Equal(true, D(info[tree])["IsDirectory"]);
				// Without sizeDirectories a folder reports size 0.
				Assert.Equal(0L, D(info[tree])["Size"]);
				Assert.IsType<DateTime>(D(info[file])["ModificationDate"]);
				info = D(PeerClient.ReadReply(peer.SendRock(SMPathInfoAction.ClassRockID(),
					new Dictionary<string, object> { { "paths", new[] { tree } }, { "sizeDirectories", true } })));
				// With sizeDirectories the tree sums its files: 4 bytes plus 2 gives 6.
				Assert.Equal(6L, D(info[tree])["Size"]);

				var copy = (List<KeyValuePair<Dictionary<string, object>, byte[]>>)PeerClient.ReadReply(
					peer.SendRock(SMCopyPathAction.ClassRockID(), new Dictionary<string, object> { { "paths", new[] { tree, missing } } }));
				// Skip(1) drops the archive's header record; entries are keyed by their name.
				var names = copy.Skip(1).ToDictionary(e => (string)e.Key["name"], e => e.Value);
				// Folders come back as entries of their own beside the files, and the missing path
				// adds nothing.
				Assert.Equal(new[] { "a.txt", "b.txt", "sub", "tree" }, names.Keys.OrderBy(n => n));
				Assert.Equal("aaaa", Encoding.ASCII.GetString(names["a.txt"]));
				Assert.Equal("bb", Encoding.ASCII.GetString(names["b.txt"]));

				SMLogging.Log("a line for the log rock");
				// The path taken here is compared later to show that logging moved to a different
				// file.
				string before = SMLogging._BorrowLogAndPath();
				SMLogging.Log("a line in the next log");
				var log = (List<KeyValuePair<Dictionary<string, object>, byte[]>>)PeerClient.ReadReply(peer.SendRock(LogRock.ClassRockID(), null));
				Assert.Equal("pc.log", log[1].Key["archiveURL"]);
				Assert.Contains("a line in the next log", Encoding.UTF8.GetString(log[1].Value));
				// The line logged before the borrow is absent from the log that was sent.
				Assert.DoesNotContain("a line for the log rock", Encoding.UTF8.GetString(log[1].Value));
				// the log sent is deleted, and later lines go to a new one
				Assert.False(File.Exists((string)log[0].Key["container"] + "\\" + (string)log[1].Key["name"]));
				SMLogging.Log("logging goes on");
				string next = SMLogging._BorrowLogAndPath();
				// After the sent log is deleted, new lines land in a file with a different path.
				Assert.NotEqual(before, next);
				Assert.Contains("logging goes on", File.ReadAllText(next));
				f.Drop(peer);
			}
			Directory.Delete(dir, true);
		}
	}
}
