/*
 * Reads the control system's firmware version by sending the 'ver -p' console command and matching
 * its reply, then caches it in static fields shared by all callers. version and atLeast both take
 * versionLock and call read, so a failed read is tried again on later calls. The cached version
 * stays empty until a reply matches.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public static class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;

		public static Action<string, Exception> onException;

		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion version()");
			string result;
			lock (versionLock)
			{
				read();
				result = homeVersion;
			}
			return result;
		}

		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion atLeast({0:0}.{1:0})", major, minor));
			bool result;
			lock (versionLock)
			{
				read();
				// While the version is unknown, the caller's unknown value is returned; otherwise
				// atLeast(2, 5) is true for 3.0 or 2.5 and false for 2.4.
				if (homeVersion == string.Empty)
				{
					result = unknown;
				}
				else
				{
					result = (versionMajor > major || (versionMajor == major && versionMinor >= minor));
				}
			}
			return result;
		}

		private static void read()
		{
			// Once cached, the version is never read again.
			if (homeVersion != string.Empty) return;
			// The first three attempts run on every call; after that, at most one attempt runs per
			// 60000 ms of Environment.TickCount.
			if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000) return;
			attempts += 1;
			// The attempt is counted before the command runs, so failed and throwing reads both
			// count.
			lastAttempt = Environment.TickCount;
			onConsole?.Invoke(string.Format("SOLNOTECHomeVersion read() [{0:0}]", attempts));
			try
			{
				string text = string.Empty;
				bool sent = CrestronConsole.SendControlSystemCommand("ver -p", ref text);
				Match match = findVersion(text);
				onConsole?.Invoke(string.Format("SOLNOTECHomeVersion read() {0} {1}", sent, match.Success));
				if (!match.Success) return;
				versionMajor = int.Parse(match.Groups[2].Value);
				// An 'x' minor reads as 0.
				int.TryParse(match.Groups[3].Value, out versionMinor);
				homeVersion = match.Groups[1].Value;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECHomeVersion read() ", ex);
			}
		}

		private static Match findVersion(string reply)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion findVersion()");
			// Tries each series name in order and stops at the first match; with no match, the
			// last failed Match is returned. A null reply is matched as empty.
			Match result = Match.Empty;
			foreach (string pattern in new string[]
			{
				"2Series",
				"3Series"
			})
			{
				result = Regex.Match(reply ?? string.Empty, Regex.Escape(pattern) + ".* version: v((\\d+)\\.(?:(\\d+)|x)\\.[^(\\s]*)");
				if (result.Success) break;
			}
			return result;
		}

		private static string homeVersion = string.Empty;

		private static int versionMajor;

		private static int versionMinor;

		private static int attempts;

		private static int lastAttempt;

		private static readonly object versionLock = new object();
	}
}
