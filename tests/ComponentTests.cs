/*
 * Checks three pieces that profile components rely on. The first is the media-type rules deciding
 * which files a component takes. The second is the file enumerator reporting every entry with its
 * kind. The third is the lookup of local group names through a WMI repository file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SMNativeUtils;
using SMProfiles;
using SMUtilities;
using Xunit;

namespace Tests
{
	public class ComponentTests
	{
		[Fact]
		public void MediaTypeRulesDecideWhichFilesAComponentTakes()
		{
			var library = new Component("Music", "/nowhere", false);
			Assert.Equal("Music", library.Name());
			Assert.True(library.CanAddFile(@"C:\Users\bob\Music\song.MP3"));
			// A file with no extension is taken by the Music library, while setup.exe is refused.
			Assert.True(library.CanAddFile(@"C:\Users\bob\Music\notes"));
			Assert.False(library.CanAddFile(@"C:\Users\bob\Music\setup.exe"));

			// With true as the third argument, only the component's own kinds pass, so an mp3 is
			// refused by Pictures.
			var whiteList = new Component("Pictures", "/nowhere", true);
			Assert.True(whiteList.CanAddFile("/a/photo.jpg"));
			Assert.False(whiteList.CanAddFile("/a/song.mp3"));

			var exclusions = (object[])PListDeserialization.DeserializeXML(SMProfiles.Users_and_Components.Media_Libraries.Resources.SystemExclusion);
			Assert.Contains("%windir%", exclusions);
		}

		[Fact]
		public void EnumeratorGivesEachEntryWithItsKind()
		{
			string dir = Path.Combine(Path.GetTempPath(), "enum-" + Guid.NewGuid());
			Directory.CreateDirectory(Path.Combine(dir, "folder"));
			File.WriteAllText(Path.Combine(dir, "file.txt"), "x");
			File.WriteAllText(Path.Combine(dir, ".hidden"), "x");
			var entries = new Dictionary<string, SMEnumeratorFile>();
			var enumerator = new SMFileEnumerator(dir);
			for (SMEnumeratorFile f; (f = enumerator.GetNextFile()) != null; ) entries[f.name] = f;
			enumerator.Close();
			Assert.Equal(3, entries.Count);
			Assert.True(entries["folder"].isDirectory);
			Assert.False(entries["file.txt"].isDirectory);
			// fullPath joins with a backslash whatever the platform's separator.
			Assert.Equal(dir + "\\file.txt", entries["file.txt"].fullPath);
			// Dot-named files are reported as hidden, and still counted among the three entries.
			Assert.True(entries[".hidden"].isHidden);
			Directory.Delete(dir, true);
			// Once the folder is gone, the first read fails with an IOException or a subclass of
			// it.
			Assert.ThrowsAny<IOException>(() => new SMFileEnumerator(dir).GetNextFile());
		}

		[Fact]
		public void GroupNamesComeFromTheWmiRepositoryBySid()
		{
			string repository = Path.GetTempFileName();
			File.WriteAllText(repository, "<plist version=\"1.0\"><dict><key>Win32_Group</key><array>"
				+ "<dict><key>Name</key><string>Administradores</string><key>SID</key><string>S-1-5-32-544</string></dict>"
				+ "</array></dict></plist>");
			Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
			try {
				Assert.Equal("Administradores", SMNativeUtilities.LocalizedNameForGroup("Administrators"));
				// Users has a well-known SID but no instance in this repository, so the English
				// name comes back.
				Assert.Equal("Users", SMNativeUtilities.LocalizedNameForGroup("Users"));
			} finally {
				// Cleared so later tests see no repository.
				Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
				File.Delete(repository);
			}
		}
	}
}
