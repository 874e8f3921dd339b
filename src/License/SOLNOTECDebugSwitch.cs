/*
 * Decides whether debug logging is on for one module and keeps the logger and console output in
 * step with that decision. Logging is on when atStart was given, when the optional alsoOn callback
 * returns true, or when either of two flag files under props exists: one named after the assembly,
 * one named DEBUG. Start must follow the constructor and any assignment of alsoOn, since it
 * creates the flag watchers and only polls when alsoOn is set. Every change from any source runs
 * actOnChanges, which recomputes the combined state under debugLock and notifies onChanged.
 */
using System;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			this.assembly = assembly;
			this.module = module;
			this.atStart = atStart;
			setOn(atStart);
			// With atStart set, the logger starts at once, before Start has set up any flag.
			if (isOn) startLogger();
		}

		public SOLNOTECLogger Logger
		{
			get;
			private set;
		} = new SOLNOTECLogger();

		private void setLogger(SOLNOTECLogger value)
		{
			Logger = value;
		}

		public bool isOn
		{
			get;
			private set;
		}

		private void setOn(bool value)
		{
			isOn = value;
		}

		public string driverVersion
		{
			get;
			private set;
		} = "vx.x.x.x";

		private void setDriverVersion(string value)
		{
			driverVersion = value;
		}

		/// <summary>
		/// disposed is set first so that flag or polling callbacks arriving during teardown return
		/// early.
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch Dispose()");
			disposed = true;
			alsoPolling?.Dispose();
			propFlag?.Dispose();
			avfFlag?.Dispose();
			Logger?.Stop();
		}

		public void Start()
		{
			string name = this.assembly.GetName().Name;
			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(this.assembly));
			// An empty version from the embedded config falls back to the default text.
			if (driverVersion == string.Empty)
				setDriverVersion("vx.x.x.x");
			onConsole?.Invoke("SOLNOTECDebugSwitch Start() " + name);
			if (atStart) CrestronConsole.PrintLine(module + " " + driverVersion + " debugging started.");
			propFlag = new SOLNOTECFileFlag("props", name);
			avfFlag = new SOLNOTECFileFlag("props", "DEBUG");
			foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[]
			{
				propFlag,
				avfFlag
			})
			{
				// Both flags feed the same handlers, so either file appearing or disappearing
				// triggers a full recompute.
				flag.onException = onFlagException;
				flag.onChanged = onFlagChanged;
				flag.Start();
			}
			if (alsoOn == null) return;
			alsoPolling = new SOLNOTECPolling();
			alsoPolling.lowPriority = false;
			alsoPolling.onException = onPollingException;
			alsoPolling.onTimedout = onAlsoOnTimedout;
			// The first check runs straight away instead of waiting for the first timeout.
			alsoPolling.Start(30);
			onAlsoOnTimedout();
		}

		/// <summary>
		/// An exception from alsoOn counts as false; actOnChanges runs only when the result differs
		/// from the last one seen.
		/// </summary>
		private void onAlsoOnTimedout()
		{
			if (disposed) return;
			bool on = false;
			try
			{
				on = alsoOn?.Invoke() ?? false;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECDebugSwitch onAlsoOnTimedout()", ex);
			}
			if (on == alsoIsOn) return;
			alsoIsOn = on;
			actOnChanges();
		}

		public void Log(string message)
		{
			Logger.Log(message);
		}

		private void actOnChanges()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch actOnChanges()");
			if (disposed) return;
			bool on;
			lock (debugLock)
			{
				// Because atStart is part of the OR, a switch created with atStart true stays on
				// whatever the other sources do.
				on = (atStart || alsoIsOn || (propFlag != null && propFlag.isSet) || (avfFlag != null && avfFlag.isSet));
				// Returning here skips both the console line and onChanged when the combined state
				// is unchanged.
				if (on == isOn) return;
				CrestronConsole.PrintLine(module + " " + driverVersion + " debugging " + (on ? "started." : "stopped."));
				setOn(on);
				// Turning off only updates isOn and prints; the logger is stopped only in Dispose.
				if (on) startLogger();
			}
			// onChanged runs outside the lock.
			onChanged?.Invoke(on);
		}

		private void startLogger()
		{
			Logger.Start();
			// An existing displayMessage is kept, so starting again does not replace it.
			if (Logger.displayMessage == null)
				Logger.displayMessage = printMessage;
		}

		private void onFlagException(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void onFlagChanged(bool isSet)
		{
			actOnChanges();
		}

		private void onPollingException(string message, Exception ex)
		{
			onException?.Invoke(message, ex);
		}

		private void printMessage(string message)
		{
			CrestronConsole.PrintLine(module + " " + message);
		}

		public Action<bool> onChanged;

		public Action<string, Exception> onException;

		public Action<string> onConsole;

		/// <summary>
		/// Optional extra source, polled only if assigned before Start.
		/// </summary>
		public Func<bool> alsoOn;

		private bool disposed;

		private Assembly assembly;

		private string module;

		private bool atStart;

		private SOLNOTECFileFlag propFlag;

		private SOLNOTECFileFlag avfFlag;

		private SOLNOTECPolling alsoPolling;

		private bool alsoIsOn;

		private object debugLock = new object();
	}
}
