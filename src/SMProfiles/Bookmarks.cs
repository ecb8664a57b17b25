/*
 * Collects a user's web bookmarks for archiving, with all the work done in the constructor.
 * Internet Explorer favorites and Edge bookmarks are turned into list and leaf nodes. Firefox
 * places databases are turned into the same node tree. Each tree is serialized as a plist file,
 * while Safari's own plist files are copied as they are. Every result is appended to one shared
 * file list in the order IE, Safari, Firefox, Edge, and Files() hands that list back unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Microsoft.Win32;
using System.Diagnostics;
using SMSQLite3;
using SMArchives;
using SMUtilities;
using SMProfiles.Resources;

namespace SMProfiles
{
	public class Bookmarks : IBackingObject
	{
		/// <summary>
		/// Holds only "RootURL", the archive location for the bookmarks folder itself, built with a
		/// null file name.
		/// </summary>
		private Dictionary<string, object> attributes;
		/// <summary>
		/// Shared output list; every Add*Bookmarks method appends to it, so the order of calls in
		/// the constructor sets the order of the files.
		/// </summary>
		private LinkedList<SMFile> _files = new LinkedList<SMFile>();
		
		public Bookmarks(string username, string sid)
		{
			string userHome = UserProfile._HomeDirectoryForUser(username, sid);
			
			string[] prefixes = {"bookmarks"};
			// Passing null as the name yields the folder-level URL rather than the URL of a single
			// archived file.
			string archiveURL = SMFile.EncodedArchiveURLString(username, prefixes, null);

			// We need to add "RootURL" so AppSniffer will know what we're to restore
			attributes = new Dictionary<string, object> { {"RootURL", archiveURL} };
			
			// Start by building a plist to hold all the IE bookmarks
			Dictionary<string, object> ieBookmarkDict = CreateBookmarkNode(BookmarkDictionaryType.List, Localizable.IEBOOKMARKS, null);

			// Find the user's favorites path from their user registry
			RegistryKey userKey = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", false);
			
			// With no shell-folders key for this SID, no IE plist is produced at all, not even an
			// empty one.
			if (userKey != null)
			{
				// Get the path of IE favorite files for the user
				string userFavorites = (string)userKey.GetValue("Favorites", @"%USERPROFILE%\Favorites", RegistryValueOptions.DoNotExpandEnvironmentNames);
				userKey.Close();
				
				string expandedUserProfile = UserProfile._HomeDirectoryForUser(username, sid);
				// The value is read unexpanded so that %USERPROFILE% can be swapped for the target
				// user's home before ExpandEnvironmentVariables runs. Reversed, that variable
				// would resolve to the home of the account running this process.
				userFavorites = userFavorites.Replace("%USERPROFILE%", expandedUserProfile);
			
				// Expand environment variables like %SystemRoot%
				userFavorites = System.Environment.ExpandEnvironmentVariables(userFavorites);

				// Recursively look through favorites directory and add to the bookmark dictionary
				AddIEBookmarks(userFavorites, ieBookmarkDict);
				
				string plistArchiveName = Localizable.IEPLIST;
				string archivePath = SMFile.EncodedArchiveURLString(username, prefixes, plistArchiveName);
				// The IE plist is written even when the favorites folder held no links, as a list
				// node with an empty Children list.
				_files.AddLast(new SMPlistFile(PListSerialization.SerializeToBytes(ieBookmarkDict, true), archivePath));
			}
			
			AddSafariBookmarks(username, userHome);
			AddFirefoxBookmarks(username, userHome);
			AddEdgeBookmarks(username, userHome);
		}
		
		private void AddSafariBookmarks(string shortname, string basepath)
		{
			// Missing files are logged and skipped, so anywhere from zero to three Safari files
			// may be archived.
			string[] bookmarkFiles  = {"Bookmarks.plist", "TopSites.plist", "History.plist"};
			string prefPath = SystemProfile.AppSupportDirectoryForPlatform(true);
			string safariPath = basepath + prefPath + @"\Apple Computer\Safari";
			
			foreach (string curFile in bookmarkFiles)
			{
				string filePath = safariPath + @"\" + curFile;
				
				if (File.Exists(filePath))
				{
					string plistName = curFile;
					
					// Safari.plist needs to be the Safari bookmarks file to work with AppSniffer
					if (curFile.Equals("Bookmarks.plist"))
						plistName = "Safari.plist";

					string archiveURL = SMFile.EncodedArchiveURLString(shortname, new string[]{"bookmarks"}, plistName);
					// Safari files are copied from disk rather than rebuilt, so their content is
					// not parsed here.
					_files.AddLast(new SMFileSystemFile(filePath, archiveURL));
				}
				else
					SMLogging.Log("No Safari {0} file found for {1}", curFile, shortname);
			}
		}
		
		/// <summary>
		/// Adds the .url links directly in this folder first, then one list node per subfolder,
		/// each filled recursively before it is appended. Links therefore come before folders at
		/// every level.
		/// </summary>
		private void AddIEBookmarks(string path, Dictionary<string, object> dictionary)
		{
			string[] urlFiles = Directory.GetFiles(path, "*.url", SearchOption.TopDirectoryOnly);
			
			 foreach (string curFile in urlFiles)
			 {
			 	ParseURLFile(curFile, dictionary);
			 }
			 
			 string[] subDirs = Directory.GetDirectories(path);
			 List<object> childNodes = (List<object>)dictionary["Children"];
			 
			 foreach (string curDir in subDirs)
			 {
			 	// Takes the text after the last backslash, e.g. "C:\Users\a\Favorites\News" gives
			 	// "News".
			 	string dirName = curDir.Substring(curDir.LastIndexOf('\\') + 1);
			 	Dictionary<string, object> newDict = CreateBookmarkNode(BookmarkDictionaryType.List, dirName, null);
			 	AddIEBookmarks(curDir, newDict);
			 	childNodes.Add(newDict);
			 }
		}
		
		private void AddEdgeBookmarks(string shortname, string basepath)
		{
			string prefPath = SystemProfile.AppSupportDirectoryForPlatform(false);
			string edgePath = basepath + prefPath + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe";
			
			// Each returned entry must carry "title" and "url" keys, which the loop below reads
			// directly.
			List<Dictionary<string, string>> bookmarks = SMNativeUtils.SMNativeUtilities.FindEdgeBookmarks(edgePath);
			
			// A null or empty result ends here, so no Edge plist file is created.
			if (bookmarks == null || bookmarks.Count == 0)
			{
				SMLogging.Log("No bookmarks loaded from Edge for {0}", shortname);
				return;
			}
			else
				SMLogging.Log("Loaded {0} bookmarks from Edge for {1}", bookmarks.Count, shortname);
			
			Dictionary<string, object> bookmarkDict = CreateBookmarkNode(BookmarkDictionaryType.List, Localizable.EDGEBOOKMARKS, null);
			
			foreach (Dictionary<string, string> curLink in bookmarks)
			{
				// Edge bookmarks are kept flat: every link becomes a leaf directly under the
				// single Edge list node.
				AddChildNode(CreateBookmarkNode(BookmarkDictionaryType.Url, curLink["title"], curLink["url"]), bookmarkDict);
			}
			
			string archiveName = SMFile.EncodedArchiveURLString(shortname, new string[]{"bookmarks"}, Localizable.EDGEPLIST);
			_files.AddLast(new SMPlistFile(PListSerialization.SerializeToBytes(bookmarkDict, true), archiveName));
		}
		
		private void ParseURLFile(string filePath, Dictionary<string, object> dictionary)
		{
			StreamReader reader = new StreamReader(filePath);
			string curLine;
			string baseURL = null;
			string bookmarkName = null;
			
			// Extract file name and strip the ".url"
			int lastSlash = filePath.LastIndexOf('\\');
			int lastDot = filePath.LastIndexOf('.');
			// Strips the folder and the extension, e.g. "C:\Fav\News.url" gives "News". The *.url
			// filter in the caller ensures the last dot sits in the file name.
			bookmarkName = filePath.Substring(lastSlash + 1, lastDot - (lastSlash + 1));
			
			while ((curLine = reader.ReadLine()) != null)
			{
				string key = null;
				string value = null;
				
				// LineAsKVPair always assigns key, using an empty string for lines without '=', so
				// key is never null below.
				LineAsKVPair(curLine, ref key, ref value);
				
				// BASEURL is taken only while nothing has been found yet, but any URL line
				// overwrites. For "URL=b" followed by "BASEURL=a" the result is b, and for
				// "BASEURL=a" followed by "URL=b" it is also b.
				if (key.Equals("BASEURL") && baseURL == null)
				{
					baseURL = value;
				}
				
				if (key.Equals("URL"))
				{
					baseURL = value;
				}
			}
			reader.Close();

			List<object> childNodes = (List<object>)dictionary["Children"];
			// A file with neither key still produces a leaf, whose URLString is null.
			childNodes.Add(CreateBookmarkNode(BookmarkDictionaryType.Url, bookmarkName, baseURL));
		}
		
		private void LineAsKVPair(string line, ref string key, ref string value)
		{
			line = line.Trim();
			
			if (!line.Contains("="))
			{
				key = "";
				value = "";
				return;
			}
			
			key = line.Substring(0, line.IndexOf('='));
			value = line.Substring(line.IndexOf('=') + 1);
		}

		/// <summary>
		/// List nodes hold Children, Title and a list type, while Url nodes hold the title inside
		/// URIDictionary plus URLString and a leaf type. Any other type value returns an empty
		/// dictionary.
		/// </summary>
		private Dictionary<string, object> CreateBookmarkNode(BookmarkDictionaryType type, string title, string url)
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();

			switch (type)
			{
				case BookmarkDictionaryType.List:
					ret.Add("Children", new List<object>());
					ret.Add("Title", title);
					ret.Add("WebBookmarkType", "WebBookmarkTypeList");
					break;
				case BookmarkDictionaryType.Url:
					Dictionary<string, object> uriDict = new Dictionary<string, object>();
					ret.Add("URIDictionary", uriDict);
					uriDict.Add("title", title);
					ret.Add("WebBookmarkType", "WebBookmarkTypeLeaf");
					ret.Add("URLString", url);
					break;
			}

			return ret;
		}

		private void AddChildNode(Dictionary<string, object> child, Dictionary<string, object> root)
		{
			// A child given to a leaf node, which has no Children, is dropped without notice.
			if (!root.ContainsKey("Children"))
				return;
			List<object> childList = (List<object>)root["Children"];
			childList.Add(child);
		}

		private void AddFirefoxBookmarks(string shortname, string homeFolder)
		{
			// For Firefox on Win, %APPDATA%\Mozilla\Firefox
			// see http://support.mozilla.org/en-US/kb/profiles-where-firefox-stores-user-data
			string prefPath = SystemProfile.AppSupportDirectoryForPlatform(true);
			string ffPath = homeFolder + prefPath + @"\Mozilla\Firefox";
			string profilePath = ffPath + @"\profiles.ini";
			
			INIFile profileIni = new INIFile();
			
			int i = 0;
			List<string> profileNames = new List<string>();
			List<string> profilePaths = new List<string>();
			Dictionary<string, object> bookmarkDict = new Dictionary<string, object>();
			
			if (!profileIni.InitWithPath(profilePath))
			{
				SMLogging.Log("No Firefox bookmarks found for {0}", shortname);
				return;
			}
			
			// Sections are probed as Profile0, Profile1 and so on, and the scan stops at the first
			// missing index. For example, with Profile0 and Profile2 present, Profile2 is never
			// read.
			while (true)
			{
				// Start by compiling a list of profile names and paths
				string sectionName = string.Format("Profile{0}", i);
				
				if (!profileIni.HasSection(sectionName))
				{
					break;
				}
				
				// Get profile name
				string name = profileIni.ValueForKeyInSection("Name", sectionName);
				string path = profileIni.ValueForKeyInSection("Path", sectionName);
				string rel = profileIni.ValueForKeyInSection("IsRelative", sectionName);
				
				// A section lacking any of the three keys is skipped, but i still advances so the
				// scan goes on to the next index.
				if (name == null || path == null || rel == null)
				{
					i++;
					continue;
				}
				
				profileNames.Add(name);
				path = path.Replace('/', '\\');
				
				// is this profiles path relative to the profiles.ini file?
				if (Convert.ToInt32(rel) != 0)
					path = ffPath + @"\" + path;

				profilePaths.Add(path);
				
				i++;
			}
			
			// Extract bookmarks from the files for the profiles
			if (profilePaths.Count == 1)
			{
				// The one profile's tree becomes the root itself, titled with the Firefox label
				// rather than the profile name.
				SMLogging.Log("Found one Firefox profile for {0}", shortname);
				
				// just get the bookmarks off the only profile, not the root node
				bookmarkDict = FirefoxBookmarksForProfile(Localizable.FIREFOXBOOKMARKS, profilePaths[0]);
			}
			else
			{
				// This branch also runs with zero profiles, producing an empty Firefox list node
				// that is still written out.
				SMLogging.Log("Found {0} Firefox profiles for {1}", profilePaths.Count, shortname);
				
				// Each profile should get a spot in our unified profile
				bookmarkDict = CreateBookmarkNode(BookmarkDictionaryType.List, Localizable.FIREFOXBOOKMARKS, null);
				
				for (i = 0; i < profilePaths.Count; i++)
				{
					// Each profile is titled with its own name from profiles.ini, and a profile
					// that fails to load is left out while the others remain.
					Dictionary<string, object> curBookmarks = FirefoxBookmarksForProfile(profileNames[i], profilePaths[i]);
					if (curBookmarks != null)
					{
						SMLogging.Log("Loaded {0} bookmarks for profile {1}", curBookmarks.Count, profileNames[i]);
						AddChildNode(curBookmarks, bookmarkDict);
					}
					else
					{
						SMLogging.Log("No bookmarks loaded for profile {0}", profileNames[i]);
					}
				}
			}
			
			// A single profile whose bookmarks can't be read gives no file
			string firefoxArchiveName = SMFile.EncodedArchiveURLString(shortname, new string[]{"bookmarks"}, Localizable.FIREFOXPLIST);
			if (bookmarkDict != null)
				_files.AddLast(new SMPlistFile(PListSerialization.SerializeToBytes(bookmarkDict, true), firefoxArchiveName));
		}
	
		private Dictionary<string, object> FirefoxBookmarksForProfile(string profileName, string path)
		{
			string dbPath = path + @"\places.sqlite";
			SQLiteDb ffPlacesDb = new SQLiteDb();
			
			if (!ffPlacesDb.InitWithFile(dbPath))
				return null;
			
			// First find out what the bookmark root directories are
			List<Dictionary<string, object>> rootDirs;
			// Only the menu, toolbar and unfiled roots are read, so bookmarks under any other root
			// are not collected.
			rootDirs = ffPlacesDb.Query(@"SELECT * FROM moz_bookmarks_roots " +
			                       		@"WHERE root_name = ""menu"" OR root_name = ""toolbar"" OR root_name = ""unfiled"" ");
			
			if (rootDirs == null)
			{
				SMLogging.Log("Could not read Firefox places db at {0}", dbPath);
				return null;
			}
			
			Dictionary<string, object> bookmarkDict = CreateBookmarkNode(BookmarkDictionaryType.List, profileName, null);
			int bookmarksFound = 0;
			foreach (Dictionary<string, object> curRow in rootDirs)
			{
				// folder_id names the moz_bookmarks row whose children make up this root.
				int folderId = (int)curRow["folder_id"];
				string folderName = (string)curRow["root_name"];

				string localizedTitle = null;
				// Convert to user's language
				if (folderName.Equals("menu"))
					localizedTitle = Localizable.FIREFOXMENU;
				else if (folderName.Equals("toolbar"))
					localizedTitle = Localizable.FIREFOXTOOLBAR;
				else if (folderName.Equals("unfiled"))
					localizedTitle = Localizable.FIREFOXUNFILED;
				else
					localizedTitle = folderName;

				Dictionary<string, object> rootNode = CreateBookmarkNode(BookmarkDictionaryType.List, localizedTitle, null);

				// Populate the root node with bookmarks found in folder folderId
				PopulateNodeWithID(ffPlacesDb, rootNode, folderId);
				
				AddChildNode(rootNode, bookmarkDict);
				bookmarksFound++;
			}
			
			SMLogging.Log("Read {0} bookmarks from places db {1}", bookmarksFound, dbPath);
			return bookmarkDict;
		}		
		
		private void PopulateNodeWithID(SQLiteDb db, Dictionary<string, object> rootNode, int rootId)
		{
			// Children are returned in their stored position order, which keeps the Firefox
			// ordering in the output tree.
			string query = String.Format(@"SELECT id, type, fk, title FROM moz_bookmarks WHERE parent = {0} ORDER BY position", rootId);
			List<Dictionary<string, object>> results = db.Query(query);
			
			if (results == null)
			{
				SMLogging.Log("Failed to Query Firefox bookmarks DB.");
				return;
			}
			
			// Finally, grab bookmarks for this node and call recursively if this is a folder id
			foreach (Dictionary<string, object> currentRow in results)
			{
				// Type 1 rows become links and type 2 rows become folders, while every other type
				// is skipped by the default case.
				int typeId = (int)currentRow["type"];
				
				switch (typeId)
				{
					case 1: // an actual link
						// ignore links that dont have a URL (smart bookmarks)
						string title = (string)currentRow["title"];
						object fk = currentRow["fk"];
						int linkId = 0;
						
						// A link row with a null fk has no moz_places entry, so continue moves on
						// to the next row.
						if (fk != null)
							linkId = (int)fk;
						else
							continue;
						
						// Uses the title from moz_bookmarks, not the one stored in moz_places.
						Dictionary<string, object> linkDict = CreateLinkFromID(db, title, linkId);
						
						if (linkDict != null)
							AddChildNode(linkDict, rootNode);
						
						break;
					case 2: // directory, which we need to recurse on
						title = (string)currentRow["title"];
						object tryId = currentRow["id"];
						int folderId = 0;
						
						if (tryId != null)
							folderId = (int)tryId;
						else
							continue;

						// The folder node is filled and then attached. Since the tree is held by
						// reference, the depth of recursion simply follows how deeply the folders
						// are nested.
						Dictionary<string, object> folderDict = CreateBookmarkNode(BookmarkDictionaryType.List, title, null);
						
						// create an empty dict that we'll add to as we recurse
						PopulateNodeWithID(db, folderDict, folderId);
						AddChildNode(folderDict, rootNode);
						break;
					default:
						continue;
				}
			}
		}
		
		private Dictionary<string, object> CreateLinkFromID(SQLiteDb db, string title, int linkId)
		{
			string query = String.Format(@"SELECT url, title FROM moz_places WHERE id = {0}", linkId);
			List<Dictionary<string, object>> results = db.Query(query);
			Dictionary<string, object> ret = null;
			
			if (results == null)
			{
				SMLogging.Log("Failed to Query Firefox bookmarks DB.");
				return null;
			}
			
			if (results.Count >= 1)
			{
				// Only the first matching row is used, since the id selects a single place.
				Dictionary<string, object> firstRow = results[0];
				string urlString = (string)firstRow["url"];

				// Firefox internally stores certain bookmarks as <category>/GUID 
				if (urlString != null && !urlString.StartsWith("place:"))
				{
					// A link with a null or empty title is shown using its URL instead.
					if (title == null || title.Equals(""))
						title = urlString;
					
					ret = CreateBookmarkNode(BookmarkDictionaryType.Url, title, urlString);
				}
			}
			
			return ret;
		}
		
		public Dictionary<string, object> Attributes()
		{
			return attributes;
		}
		
		/// <summary>
		/// Returns the live list filled by the constructor, not a copy.
		/// </summary>
		public LinkedList<SMFile> Files()
		{
			return _files;
		}
		
		public void PopulateFiles(ref bool cancel)
		{
			// Nothing is done here because the constructor has already filled the file list.
			return;
		}
		
		public virtual void CleanUp()
		{
		}

		/// <summary>
		/// If any of Firefox, Safari, or Edge are running, add it to a list to be sent to AppSniffer
		/// </summary>
		public static List<string> CriticalConflicts()
		{
			// One entry is added per matching process, so two running firefox processes add the
			// Firefox label twice. Names are lowercased first, so "Firefox" and "firefox" both
			// match.
			List<string> ret = new List<string>();
			
			foreach (Process curProcess in Process.GetProcesses())
			{
				string processName = curProcess.ProcessName.ToLower();
				
				if (processName.Equals("firefox"))
				{
					ret.Add(Localizable.FIREFOX);
				}
				else if (processName.Equals("safari"))
				{
					ret.Add(Localizable.SAFARI);
				}
				else if (processName.Equals("microsoftedge"))
				{
					ret.Add(Localizable.EDGE);
				}
			}
			
			return ret;
		}
	}
}
