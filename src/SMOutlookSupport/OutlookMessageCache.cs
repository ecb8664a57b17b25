using System.Collections.Generic;
using SMNativeLib;

namespace SMOutlookSupport
{
	/// <summary>
	/// The MAPI message stores opened so far, one per store path, until CloseMAPI releases them.
	/// </summary>
	public static class OutlookMessageCache
	{
		private static readonly Dictionary<string, MessageStore> sStores = new Dictionary<string, MessageStore>();

		/// <summary>
		/// The store at the path; null when it can't be opened.
		/// </summary>
		public static MessageStore StoreAtPath(string path)
		{
			lock (sStores) {
				MessageStore store;
				if (!sStores.TryGetValue(path, out store)) {
					store = MessageStore.Open(path);
					if (store != null) sStores[path] = store;
				}
				return store;
			}
		}

		public static void CloseMAPI()
		{
			lock (sStores) {
				sStores.Clear();
			}
		}
	}
}
