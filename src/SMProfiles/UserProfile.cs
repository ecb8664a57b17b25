using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace SMProfiles
{
	/// <summary>
	/// A local user account from WMI, with its home folder from the registry and its components.
	/// </summary>
	public class UserProfile
	{
		private string _sid;
		private string _shortname;
		private string _name;
		private string _homeDirectory;
		private bool _isAdministrator;
		private bool _canTransfer = true;
		private List<Component> _components = new List<Component>();

		// Folders of a home directory that are not custom groupings: Windows' own, and the known
		// folders, which are components of their own.
		private static readonly string[] sUserSystemFolders = {
			"AppData", "Application Data", "Local Settings", "Cookies", "NetHood", "PrintHood", "Recent",
			"SendTo", "Start Menu", "Templates", "Favorites", "Links", "Searches", "Saved Games", "Contacts",
			"My Documents", "Documents", "Music", "My Music", "Pictures", "My Pictures", "Videos", "My Videos",
			"Desktop", "Downloads", "IntelGraphicsProfiles", "OneDrive" };

		/// <summary>
		/// A profile for a Win32_UserAccount; null when it has no name or SID.
		/// </summary>
		public static UserProfile ProfileWithObject(ManagementObject userObject, bool isAdministrator)
		{
			try {
				string shortname = (string)userObject["Name"];
				string sid = (string)userObject["SID"];
				if (shortname == null || sid == null)
					return null;
				string fullName = null;
				try { fullName = (string)userObject["FullName"]; } catch (ManagementException) { }

				UserProfile profile = new UserProfile();
				profile._sid = sid;
				profile._shortname = shortname;
				profile._name = string.IsNullOrEmpty(fullName) ? shortname : fullName;
				profile._isAdministrator = isAdministrator;
				profile._homeDirectory = _HomeDirectoryForUser(shortname, sid);
				return profile;
			} catch (Exception e) {
				SMUtilities.SMLogging.Log("Can't read user account: {0}", e);
				return null;
			}
		}

		public string SID { get { return _sid; } }
		public string Shortname { get { return _shortname; } }
		public string Name { get { return _name; } }
		public string HomeDirectory { get { return _homeDirectory; } }
		public List<Component> Components { get { return _components; } }
		public bool CanTransfer { get { return _canTransfer; } set { _canTransfer = value; } }

		/// <summary>
		/// True when Winlogon's SpecialAccounts list shows this account on the welcome screen.
		/// </summary>
		public bool IsForcedVisible()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList")) {
				object value = key == null ? null : key.GetValue(_shortname);
				return value is int && (int)value == 1;
			}
		}

		public Component ComponentWithID(int id)
		{
			return SystemProfile.ComponentWithID(_components, id);
		}

		public Dictionary<string, object> DictionaryRepresentation()
		{
			List<object> components = new List<object>();
			foreach (Component component in _components)
				if (component != null) components.Add(component.DictionaryRepresentation());
			var rep = new Dictionary<string, object> {
				{ "shortname", _shortname }, { "name", _name }, { "sid", _sid },
				{ "isAdministrator", _isAdministrator }, { "canTransfer", _canTransfer }, { "components", components } };
			if (_homeDirectory != null) rep["homeDirectory"] = _homeDirectory;
			return rep;
		}

		/// <summary>
		/// The user's profile folder from ProfileList, with environment variables expanded; null
		/// when the SID has none.
		/// </summary>
		public static string _HomeDirectoryForUser(string username, string sid)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid)) {
				string path = key == null ? null : (string)key.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				return path == null ? null : Environment.ExpandEnvironmentVariables(path);
			}
		}

		public static string MusicFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "My Music", "Music", @"My Documents\My Music"); }
		public static string PictureFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "My Pictures", "Pictures", @"My Documents\My Pictures"); }
		public static string MovieFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "My Video", "Videos", @"My Documents\My Videos"); }
		public static string DesktopFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "Desktop", "Desktop", "Desktop"); }
		public static string DownloadsFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "{374DE290-123F-4565-9164-39C4925E467B}", "Downloads", null); }
		public static string DocumentsFolderWithHomeDirectory(string sid, string home) { return _KnownFolder(sid, home, "Personal", "Documents", "My Documents"); }

		/// <summary>
		/// The folder the user's User Shell Folders value names (%USERPROFILE% being the home
		/// given), else the version's default below the home; null when the folder is missing.
		/// </summary>
		private static string _KnownFolder(string sid, string home, string valueName, string vistaDefault, string xpDefault)
		{
			if (home == null) return null;
			string path = null;
			using (RegistryKey key = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders")) {
				if (key != null)
					path = (string)key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
			}
			if (path != null)
				path = Environment.ExpandEnvironmentVariables(path.Replace("%USERPROFILE%", home));
			else {
				string relative = Environment.OSVersion.Version.Major >= 6 ? vistaDefault : xpDefault;
				if (relative == null) return null;
				path = home + @"\" + relative;
			}
			return Directory.Exists(path) ? path : null;
		}

		/// <summary>
		/// True for a folder directly below the home that Windows owns or that is a known folder.
		/// </summary>
		public static bool IsUserSystemPath(string home, string path)
		{
			string name = path.TrimEnd('\\', '/');
			name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
			foreach (string folder in sUserSystemFolders)
				if (string.Equals(folder, name, StringComparison.OrdinalIgnoreCase))
					return true;
			return false;
		}

		/// <summary>
		/// The program name of the user's default browser (as StartMenuInternet gives it, upper
		/// case), the machine's when the user has none, IEXPLORE.EXE when neither is set.
		/// </summary>
		public static string DefaultWebBrowserForSID(string sid)
		{
			foreach (RegistryKey root in new[] { Registry.Users.OpenSubKey(sid + @"\Software\Clients\StartMenuInternet"),
			                                     Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet") }) {
				if (root == null) continue;
				string browser = (string)root.GetValue("", null);
				root.Close();
				if (!string.IsNullOrEmpty(browser)) return browser.ToUpperInvariant();
			}
			return "IEXPLORE.EXE";
		}
	}
}
