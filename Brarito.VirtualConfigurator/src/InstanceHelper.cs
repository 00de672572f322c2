namespace Brarito.VirtualConfigurator
{
	using System;
	using System.Reflection;
	using System.Diagnostics;
	using System.Runtime.InteropServices;

	public static class InstanceHelper
	{
		#region FIELDS:PRIVATE
		private const int WS_SHOWNORMAL = 1;
		#endregion
		#region IMPORT DLLs
		[DllImport("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("User32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
		#endregion

		#region PUBLIC FUNCTIONS

		/// <summary>
		/// Make an application with a running instance the foreground application.
		/// </summary>
		/// <param name="instance">The instance to set as foreground.</param>
		public static void HandleRunningInstance(Process instance)
		{
			// Value 1 shows the window in its normal state, restoring it if it is minimized,
			// before it is brought to the front. ShowWindowAsync does not wait for the target
			// process.
			ShowWindowAsync(instance.MainWindowHandle, WS_SHOWNORMAL);
			SetForegroundWindow(instance.MainWindowHandle);
		}
		/// <summary>
		/// Returns a reference to running instance if there is one, if not returns null.
		/// </summary>
		/// <returns>A reference to application (from others sessions) running instance.</returns>
		public static Process RunningInstance()
		{
			Process current = Process.GetCurrentProcess();
			// Matches processes by name only, across all sessions. The loop skips the current
			// process id and returns the first other match.
			Process[] processes = Process.GetProcessesByName(current.ProcessName);
			//Loop through the running processes in with the same name 
			//If the process id is different from current and file location is exactly the same, than this is the right instance
			foreach (Process process in processes)
			{
				if ((process.Id != current.Id &&
					(System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)))
				{
					//Return the other process instance.
					return process;
				}
			}
			//No other instance was found, return null.
			return null;
		}

		#endregion
	}
}
