/*
 * Checks a plist round trip in binary and XML form, SMPipe's blocking hand-off between a writer
 * thread and a reader thread, and INIFile lookups by section and key. The pipe checks use timed
 * joins, so a side that never unblocks fails an assertion instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class UtilitiesTests
	{
		[Fact]
		public void PlistRoundTripKeepsTheTypesRocksExchange()
		{
			DateTime date = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
			var rock = new Dictionary<string, object> {
				{ "r", 105 },
				{ "p", new Dictionary<string, object> {
					{ "paths", new List<string> { "a", "b" } },
					{ "sizeDirectories", true },
					{ "size", (ulong)5000000000 },
					{ "date", date },
					{ "data", new byte[] { 1, 2, 3 } },
					{ "names", new Dictionary<string, string> { { "k", "v" } } },
					{ "ratio", 0.5 },
					{ "absent", null } } } };
			foreach (bool xml in new[] { false, true }) {
				var back = (Dictionary<string, object>)PListDeserialization.Deserialize(PListSerialization.SerializeToBytes(rock, xml));
				// Integers come back as long whatever their width, and lists come back as
				// object[]; both formats must give the same values.
				Assert.Equal(105L, back["r"]);
				var p = (Dictionary<string, object>)back["p"];
				Assert.Equal(new object[] { "a", "b" }, (object[])p["paths"]);
				Assert.Equal(true, p["sizeDirectories"]);
				// 5000000000 is beyond uint range, so the ulong survives as a 64-bit long.
				Assert.Equal(5000000000L, p["size"]);
				Assert.Equal(date, ((DateTime)p["date"]).ToUniversalTime());
				Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])p["data"]);
				Assert.Equal("v", ((Dictionary<string, object>)p["names"])["k"]);
				Assert.Equal(0.5, p["ratio"]);
				// A null value is left out of the dictionary, not stored as null.
				Assert.False(p.ContainsKey("absent"));
			}
			// Bytes that do not form a plist deserialize to null rather than throwing.
			Assert.Null(PListDeserialization.Deserialize(new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void PipeBlocksEachSideUntilTheOtherAndEndsOnClose()
		{
			var pipe = new SMPipe();
			byte[] got = new byte[6], first = { 1, 2, 3, 4 }, second = { 9, 5, 6, 9 };
			bool ok = false, wrote = false;
			var reader = new Thread(() => { ok = pipe.Read(ref got, 0, 6); });
			reader.Start();
			var writer = new Thread(() => { wrote = pipe.Write(ref first, 0, 4); });
			writer.Start();
			// the reader wants six bytes, so neither side is done with four
			Assert.False(reader.Join(200));
			Assert.False(writer.Join(0));
			// Writes bytes 5 and 6 from offset 1 of second, the last two the reader needs; the 9s
			// are never sent.
			Assert.True(pipe.Write(ref second, 1, 2));
			Assert.True(reader.Join(2000) && writer.Join(2000));
			Assert.True(ok && wrote);
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, got);

			// What was written before Close is still read; a read past it, or a write, fails.
			writer = new Thread(() => { wrote = pipe.Write(ref first, 0, 2); });
			writer.Start();
			Thread.Sleep(100);
			pipe.Close();
			byte[] two = new byte[2];
			// After Close, the two bytes from the blocked writer can still be read, and that read
			// lets the writer return true.
			Assert.True(pipe.Read(ref two, 0, 2));
			Assert.True(writer.Join(2000) && wrote);
			// Once the buffered bytes are gone, a read on the closed pipe returns false.
			Assert.False(pipe.Read(ref two, 0, 1));
			Assert.False(pipe.Write(ref first, 0, 1));

			// Ending the read side wakes a waiting writer and a waiting reader with false.
			var ended = new SMPipe();
			writer = new Thread(() => { wrote = ended.Write(ref first, 0, 2); });
			writer.Start();
			Thread.Sleep(100);
			ended._CloseRead();
			Assert.True(writer.Join(2000));
			Assert.False(wrote);
			// A fresh, empty pipe, so the reader is waiting when the read side is ended.
			var waiting = new SMPipe();
			reader = new Thread(() => { ok = waiting.Read(ref got, 0, 1); });
			reader.Start();
			Thread.Sleep(100);
			waiting._CloseRead();
			Assert.True(reader.Join(2000));
			Assert.False(ok);
		}

		[Fact]
		public void IniLookupsBySectionAndKey()
		{
			string path = Path.GetTempFileName();
			// The comment line is skipped, and spaces around '=' are trimmed, so Name gives
			// default.
			File.WriteAllText(path, "; comment\n[General]\nStartWithLastProfile=1\n\n[Profile0]\nName = default\nIsRelative=1\nPath=Profiles/abc.default\n");
			var ini = new INIFile();
			Assert.True(ini.InitWithPath(path));
			Assert.True(ini.HasSection("Profile0"));
			Assert.False(ini.HasSection("Profile1"));
			Assert.Equal("default", ini.ValueForKeyInSection("Name", "Profile0"));
			Assert.Equal("Profiles/abc.default", ini.ValueForKeyInSection("Path", "Profile0"));
			// Path exists only in Profile0, so looking it up in General gives null.
			Assert.Null(ini.ValueForKeyInSection("Path", "General"));
			File.Delete(path);
			// A missing file makes InitWithPath return false.
			Assert.False(new INIFile().InitWithPath(path));
		}
	}
}
