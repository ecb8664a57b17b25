// Stand-in for SystemParametersInfo(SPI_GETHIGHCONTRAST), which asks Windows about the logged-in
// user: reads the current user's HighContrast flags from the registry, as Windows keeps them.
using Microsoft.Win32;

namespace SMNativeLib
{
	public static class Accessibility
	{
		public const int HCF_HIGHCONTRASTON = 0x1;

		public static bool IsHighContrastOn()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Accessibility\HighContrast")) {
				object flags = key == null ? null : key.GetValue("Flags");
				int value;
				return flags != null && int.TryParse(flags.ToString(), out value) && (value & HCF_HIGHCONTRASTON) != 0;
			}
		}
	}
}
