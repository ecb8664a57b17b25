using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SMProfiles
{
	/// <summary>
	/// The machine's profile: its users (each with components) and the system libraries (shared
	/// files, the system drive's groupings and files, other drives).
	/// </summary>
	public class SystemProfile
	{
		private List<UserProfile> _users = new List<UserProfile>();
		private List<Component> _systemLibraries = new List<Component>();

		// Outlook versions whose accounts are read: 2003 (11.0) to 2016 and later (16.0).
		private static readonly string[] sSupportedOutlookVersions = { "11.0", "12.0", "14.0", "15.0", "16.0" };

		public List<UserProfile> Users { get { return _users; } }

		public void AddUser(UserProfile user) { _users.Add(user); }
		public void AddSystemLibrary(Component component) { _systemLibraries.Add(component); }

		/// <summary>
		/// The system component with this id, searching subcomponents too; null when none.
		/// </summary>
		public Component ComponentWithID(int id)
		{
			return ComponentWithID(_systemLibraries, id);
		}

		internal static Component ComponentWithID(IEnumerable<Component> components, int id)
		{
			foreach (Component component in components) {
				if (component == null) continue;
				if (component.ID == id) return component;
				if (component.Subcomponents() != null) {
					Component found = ComponentWithID(component.Subcomponents(), id);
					if (found != null) return found;
				}
			}
			return null;
		}

		public Dictionary<string, object> DictionaryRepresentation()
		{
			List<object> users = new List<object>();
			foreach (UserProfile user in _users)
				users.Add(user.DictionaryRepresentation());
			List<object> libraries = new List<object>();
			foreach (Component component in _systemLibraries)
				libraries.Add(component.DictionaryRepresentation());
			return new Dictionary<string, object> { { "users", users }, { "systemLibraries", libraries } };
		}

		/// <summary>
		/// The per-user application-data folder below the home directory: roaming or local, by the
		/// layout of the Windows version.
		/// </summary>
		public static string AppSupportDirectoryForPlatform(bool roaming)
		{
			if (Environment.OSVersion.Version.Major >= 6)
				return roaming ? @"\AppData\Roaming" : @"\AppData\Local";
			return roaming ? @"\Application Data" : @"\Local Settings\Application Data";
		}

		/// <summary>
		/// The local (not roaming) application-data folder.
		/// </summary>
		public static string AppSupportDirectoryForPlatform()
		{
			return AppSupportDirectoryForPlatform(false);
		}

		/// <summary>
		/// True when a supported Outlook version has its install root in the registry.
		/// </summary>
		public static bool HasSupportedOutlookInstalled()
		{
			foreach (string version in sSupportedOutlookVersions) {
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + version + @"\Outlook\InstallRoot")) {
					if (key != null && key.GetValue("Path") != null)
						return true;
				}
			}
			return false;
		}
	}
}
