// Stand-in for the Windows power API (SetThreadExecutionState): records whether sleep is prevented.
namespace SMNativeLib
{
	public static class Power
	{
		/// <summary>
		/// True while a request to keep the machine awake stands.
		/// </summary>
		public static bool SleepPrevented { get; private set; }

		public static void PreventSleep() { SleepPrevented = true; }

		public static void AllowSleep() { SleepPrevented = false; }
	}
}
