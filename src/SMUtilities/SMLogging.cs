using System;
using System.IO;

namespace SMUtilities
{
	/// <summary>
	/// Appends timestamped lines to a log file in the temporary folder; verbose lines are written
	/// only when the environment variable SMLOG_VERBOSE is set.
	/// </summary>
	public static class SMLogging
	{
		private static readonly object sLock = new object();
		private static readonly bool sVerbose = Environment.GetEnvironmentVariable("SMLOG_VERBOSE") != null;
		private static string sLogPath = null;
		private static int sLogNumber = 0;

		public static void Log(string format, params object[] args)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now,
				System.Threading.Thread.CurrentThread.ManagedThreadId, (args != null && args.Length > 0) ? string.Format(format, args) : format);
			lock (sLock) {
				try {
					File.AppendAllText(_LogPath(), line + Environment.NewLine);
				} catch (Exception) {
					// Logging must never end the caller.
				}
			}
		}

		public static void LogV(string format, params object[] args)
		{
			if (sVerbose)
				Log(format, args);
		}

		/// <summary>
		/// Hands over the current log file's path; later lines go to a new file.
		/// </summary>
		public static string _BorrowLogAndPath()
		{
			lock (sLock) {
				string path = _LogPath();
				sLogPath = null;
				return path;
			}
		}

		// The folder and file name are joined with a backslash, as the log's readers split it.
		private static string _LogPath()
		{
			if (sLogPath == null) {
				string dir = Path.GetTempPath().TrimEnd('\\', '/');
				sLogPath = string.Format("{0}\\SMSlingShot-{1:yyyyMMdd-HHmmss}-{2}-{3}.log", dir, DateTime.Now,
					System.Diagnostics.Process.GetCurrentProcess().Id, ++sLogNumber);
			}
			return sLogPath;
		}
	}
}
