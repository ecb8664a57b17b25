// Stand-in for the mail stores that only Windows components open (Outlook Express' store, Outlook's
// MAPI store): a folder whose subfolders are the mail folders, each holding .eml messages, with an
// optional property list beside a message (<name>.plist) for the properties the store keeps
// (its UIDL, flags, ...).
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace SMNativeLib
{
	public class StoredMessage
	{
		public string Path;
		public Dictionary<string, object> Properties = new Dictionary<string, object>();
	}

	public class MessageStore
	{
		private string _root;

		/// <summary>
		/// Null when there is no store at root.
		/// </summary>
		public static MessageStore Open(string root)
		{
			return (root != null && Directory.Exists(root)) ? new MessageStore { _root = root } : null;
		}

		/// <summary>
		/// The mail folders, nested ones as "Parent/Child".
		/// </summary>
		public List<string> Folders()
		{
			var folders = new List<string>();
			foreach (string dir in Directory.GetDirectories(_root, "*", SearchOption.AllDirectories))
				folders.Add(dir.Substring(_root.Length + 1).Replace('\\', '/'));
			folders.Sort();
			return folders;
		}

		public List<StoredMessage> Messages(string folder)
		{
			var messages = new List<StoredMessage>();
			string[] files = Directory.GetFiles(Path.Combine(_root, folder.Replace('/', Path.DirectorySeparatorChar)), "*.eml");
			System.Array.Sort(files);
			foreach (string file in files) {
				var message = new StoredMessage { Path = file };
				string properties = Path.ChangeExtension(file, ".plist");
				if (File.Exists(properties))
					foreach (KeyValuePair<string, NSObject> p in (NSDictionary)PropertyListParser.Parse(properties))
						message.Properties[p.Key] = p.Value.ToObject();
				messages.Add(message);
			}
			return messages;
		}
	}
}
