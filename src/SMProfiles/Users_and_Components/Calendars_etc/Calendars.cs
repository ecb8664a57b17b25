using System;
using System.Collections.Generic;
using System.IO;
using SMArchives;
using SMProfiles.Resources;

namespace SMProfiles.Users_and_Components.Calendars_etc
{
	/// <summary>
	/// One calendar set of the user: the .ics calendars one program keeps (Windows Calendar,
	/// Windows Live Mail).
	/// </summary>
	public class Calendars : IBackingObject
	{
		// The program and, below the local application-data folder, where it keeps its calendars.
		private static readonly string[,] sSources = {
			{ "Windows Calendar", @"\Microsoft\Windows Calendar\Calendars" },
			{ "Windows Live Mail", @"\Microsoft\Windows Live Mail\Calendars" } };

		private string _source;
		private string _folder;
		private string _shortname;
		private LinkedList<SMFile> _files = new LinkedList<SMFile>();
		private Dictionary<string, object> _attributes;

		/// <summary>
		/// A set for each program that keeps .ics calendars for the user.
		/// </summary>
		public static List<Calendars> AllCalendarsForUser(string shortname, string sid)
		{
			var sets = new List<Calendars>();
			string home = UserProfile._HomeDirectoryForUser(shortname, sid);
			if (home == null) return sets;
			for (int i = 0; i < sSources.GetLength(0); i++) {
				string folder = home + SystemProfile.AppSupportDirectoryForPlatform() + sSources[i, 1];
				if (Directory.Exists(folder) && Directory.GetFiles(folder, "*.ics").Length > 0)
					sets.Add(new Calendars { _source = sSources[i, 0], _folder = folder, _shortname = shortname });
			}
			return sets;
		}

		/// <summary>
		/// The set's name: "calendars from" its program.
		/// </summary>
		public string CalendarSource()
		{
			return Localizable.CALENDARS_FROM.Replace("%@", _source);
		}

		public Dictionary<string, object> Attributes()
		{
			if (_attributes == null)
				_attributes = new Dictionary<string, object> {
					{ "Source", _source },
					{ "RootURL", SMFile.EncodedArchiveURLString(_shortname, new[] { "calendars", _source }, null) } };
			return _attributes;
		}

		public LinkedList<SMFile> Files() { return _files; }

		public void PopulateFiles(ref bool cancel)
		{
			if (_files.Count > 0) return;
			string[] tags = { "calendars", _source };
			foreach (string file in Directory.GetFiles(_folder, "*.ics")) {
				if (cancel) return;
				string name = file.Substring(file.LastIndexOfAny(new[] { '\\', '/' }) + 1);
				_files.AddLast(new SMFileSystemFile(file, SMFile.EncodedArchiveURLString(_shortname, tags, name)));
			}
		}

		public void CleanUp() { }
	}
}
