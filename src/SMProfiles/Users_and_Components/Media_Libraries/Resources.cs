namespace SMProfiles.Users_and_Components.Media_Libraries
{
	/// <summary>
	/// The media-library property lists of Resources.resx, as XML text.
	/// </summary>
	public class Resources
	{
		private static readonly System.Resources.ResourceManager sResourceManager =
			new System.Resources.ResourceManager("SMProfiles.Users_and_Components.Media_Libraries.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// A dictionary of media type to its extensions (each a key), with BlacklistedTypes.
		/// </summary>
		public static string MediaTypes { get { return sResourceManager.GetString("MediaTypes"); } }

		/// <summary>
		/// An array of the system paths not migrated, with environment variables.
		/// </summary>
		public static string SystemExclusion { get { return sResourceManager.GetString("SystemExclusion"); } }
	}
}
