/*
 * Checks that an archive written to memory reads back through the peer's reply reader, and that
 * folder sizes add up over a tree. ArchiveWriter writes the files into a MemoryStream.
 * PeerClient.ReadReply then parses that stream as a reply, giving a header record followed by one
 * record per file, so each record can be checked against the files made on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AutoLoader;
using Peer;
using SMArchives;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class ArchiveTests
	{
		[Fact]
		public void ArchiveReadsBackAsTheSameFiles()
		{
			string dir = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid());
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			File.WriteAllText(Path.Combine(dir, "a.txt"), "first file");
			File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), new byte[100000]);
			// A fixed UTC time lets modTime be compared exactly against the epoch value built from
			// the same DateTime.
			File.SetLastWriteTimeUtc(Path.Combine(dir, "a.txt"), new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc));

			var files = new List<SMFile> {
				SMFileSystemFile.FileForOnDiskFile(Path.Combine(dir, "a.txt")),
				new SMFileSystemFile(Path.Combine(dir, "sub"), "sub"),
				new SMFileSystemFile(Path.Combine(dir, "sub", "b.bin"), "sub/b.bin") };
			Assert.Null(SMFileSystemFile.FileForOnDiskFile(Path.Combine(dir, "missing")));
			Assert.Throws<FileNotFoundException>(() => new SMFileSystemFile(Path.Combine(dir, "missing"), "m"));

			var memory = new MemoryStream();
			// The count Write returns must match the bytes actually in the stream.
			long written = new ArchiveWriter(memory, "root", dir, "lite", null, true).Write(files);
			Assert.Equal(memory.Length, written);

			memory.Position = 0;
			// ReadReply sees the archive magic in the first four bytes and returns the record
			// list; index 0 is the archive's header.
			var archive = (List<KeyValuePair<Dictionary<string, object>, byte[]>>)PeerClient.ReadReply(new ALStream(1, "read", memory));
			// One header record plus the three files listed.
			Assert.Equal(4, archive.Count);
			Assert.Equal(dir, archive[0].Key["container"]);
			var a = archive[1];
			Assert.Equal("x-migration://system.files/" + Path.Combine(dir, "a.txt").TrimStart('/'), a.Key["archiveURL"]);
			Assert.Equal("a.txt", a.Key["name"]);
			Assert.Equal("root", a.Key["owner"]);
			// "first file" is 10 ASCII bytes.
			Assert.Equal(10L, a.Key["length"]);
			Assert.Equal(Others.UnixEpochDateForDateTime(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc)), a.Key["modTime"]);
			Assert.Equal("first file", Encoding.ASCII.GetString(a.Value));
			Assert.Equal(true, archive[2].Key["isDir"]);
			// ReadArchive reads no bytes for a record whose isDir is true, so a folder comes back
			// empty.
			Assert.Empty(archive[2].Value);
			Assert.Equal(new byte[100000], archive[3].Value);
			Assert.True(files[2].HasBeenTransfered());
			Directory.Delete(dir, true);
		}

		[Fact]
		public void SizeForPathSumsAFolderTree()
		{
			string dir = Path.Combine(Path.GetTempPath(), "size-" + Guid.NewGuid());
			Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
			File.WriteAllBytes(Path.Combine(dir, "one"), new byte[10]);
			File.WriteAllBytes(Path.Combine(dir, "a", "b", "two"), new byte[32]);
			Assert.Equal(10, FileSizer.SizeForPath(Path.Combine(dir, "one")));
			// 10 bytes at the top plus 32 two folders down gives 42.
			Assert.Equal(42, FileSizer.SizeForPath(dir));
			Directory.Delete(dir, true);
		}
	}
}
