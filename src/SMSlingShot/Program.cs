/*
 * Starts an AutoLoaderServer, turns its events into console messages, runs the system profiler on
 * a background thread, and then answers passcode prompts from standard input. The passcode event
 * stores the code in a shared static field, and the input loop takes it from there to accept or
 * reject. End of input stops the server and returns 0. A failure in Start returns 1 before any
 * input is read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SMProfiles;

namespace SMSlingShot
{
	/// <summary>
	/// The console start: profiles the machine in the background and serves the peer; a paired
	/// peer's passcode is answered y or n on standard input; end of input stops the server.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// This is set by the passcode handler on whichever thread raises the event, and cleared by
		/// the input loop. Null means no prompt is waiting, so lines typed then are ignored.
		/// </summary>
		private static string sPendingPasscode;

		public static int Main(string[] args)
		{
			AutoLoaderServer server = new AutoLoaderServer();
			server.AutoLoaderPasscodeEvent += (sender, passcode) => {
				sPendingPasscode = passcode;
				Console.WriteLine("Passcode {0}: does the other computer show the same code? (y/n)", passcode);
			};
			server.AutoLoaderStatusUpdateEvent += (sender, status) => {
				var entries = new List<string>();
				foreach (KeyValuePair<string, object> entry in status) entries.Add(entry.Key + "=" + entry.Value);
				Console.WriteLine("Status: {0}", string.Join(", ", entries));
			};
			server.AutoLoaderCompletedRequestEvent += (sender, rock, incoming, outgoing) =>
				Console.WriteLine("Completed {0}: {1} bytes in, {2} bytes out", rock.GetType().Name, incoming, outgoing);
			server.AutoLoaderReconnectingEvent += sender => Console.WriteLine("Reconnecting...");
			server.AutoLoaderReconnectedEvent += sender => Console.WriteLine("Connected");
			server.AutoLoaderUnknownRockEvent += sender => Console.WriteLine("Unknown request: the server stopped");
			server.AutoLoaderVersionMismatchEvent += sender => Console.WriteLine("The other computer's version doesn't match");
			server.AutoLoaderLostUnauthenticatedClientEvent += sender => Console.WriteLine("Lost the unauthenticated peer");
			server.AutoLoaderFatalErrorEvent += (sender, e) => Console.WriteLine("Fatal error: {0}", e.Message);

			SystemProfiler.PopulatingComponentEvent += name => Console.WriteLine("Profiling {0}", name);
			SystemProfiler.SystemProfileInitializedEvent += () => Console.WriteLine("Profiling done");
			// IsBackground keeps this thread from holding the process open after Main returns.
			new Thread(SystemProfiler.Initialize) { IsBackground = true, Name = "Profiler" }.Start();

			try {
				server.Start();
			} catch (Exception e) {
				Console.WriteLine("Fatal error: {0}", e);
				return 1;
			}

			string line;
			while ((line = Console.ReadLine()) != null) {
				// The field is read once, so the code that was checked is the same code passed on.
				string passcode = sPendingPasscode;
				if (passcode == null) continue;
				sPendingPasscode = null;
				// After trimming, any line beginning with y or Y accepts; for example, " Yes"
				// accepts. Anything else, including an empty line, rejects.
				if (line.Trim().ToLower().StartsWith("y"))
					server.UserAcceptedPasscode(passcode);
				else
					server.UserRejectedPasscode();
			}
			server.Stop();
			return 0;
		}
	}
}
