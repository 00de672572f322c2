namespace Brarito.VirtualConfigurator
{
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Reflection;//AssemblyName
	using System.Diagnostics;
	using Brarito.CalraVia.Common.Logger;
	using System.Windows.Forms;



	#region PUBLIC METHODS


	/// <summary>
	/// General utilities.
	/// </summary>
	internal static class Utility
	{
		#region DLL IMPORTS
		/// <summary>
		/// Window handles are passed around as int throughout this class, matching Win32Handle.
		/// </summary>
		[DllImport("User32.dll", EntryPoint = "FindWindow")]
		public static extern int FindWindow(string lpClassName, string lpWindowName);
		// Get the system menu which contains the close feature
		[DllImport("User32.Dll", EntryPoint = "GetSystemMenu")]
		public static extern IntPtr GetSystemMenu(int hWnd, bool bRevert);
		// Get the amount of features in a windows menu bar
		[DllImport("User32.Dll", EntryPoint = "GetMenuItemCount")]
		public static extern IntPtr GetMenuItemCount(int hMenu);
		// Removes feature from the menu list based on the position In the list                
		[DllImport("user32.Dll", EntryPoint = "RemoveMenu")]
		public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
		// Clear and redraw the titlebar of the window passed as a paramenter
		[DllImport("User32.Dll", EntryPoint = "DrawMenuBar")]
		public static extern IntPtr DrawMenuBar(int hwnd); 
		#endregion

		#region FIELDS
		private const int MF_BYPOSITION = 0x400;
		private const int MF_DISABLED = 0x2;
		private const int MF_REMOVE = 0x1000;
		#endregion

		#region FUNCTIONS
		/// <summary>
		/// Disable the close window button of a windows window.
		/// </summary>
		/// <param name="hWnd">Window to disable button X.</param>
		public static void DisableCloseButton(int hWnd)
		{
			// Passing false returns the window's own system menu so that edits apply to it.
			IntPtr hMenu = GetSystemMenu(hWnd, false);
			int menuItemCount = (int)GetMenuItemCount(hMenu.ToInt32());
			// The last item is removed before the one above it, so the second position is still
			// valid after the first removal. With fewer than two items, the uint cast turns a
			// negative position into a very large value.
			RemoveMenu(hMenu, (uint)(menuItemCount - 1), (MF_DISABLED | MF_BYPOSITION));
			RemoveMenu(hMenu, (uint)(menuItemCount - 2), (MF_DISABLED | MF_BYPOSITION));
			// The title bar is redrawn so that the changed menu takes effect on screen.
			DrawMenuBar(hWnd);
		}

		/// <summary>
		/// Writes a log message to opened session and to debug output window of Visual Studio.
		/// </summary>
		/// <param name="functionName">The function name where log operation is performed.</param>
		/// <param name="message">Log prompt.</param>
		public static void Log(string functionName, string message)
		{
			// Writing to the shared logger happens only while a log session is open. The Trace
			// output below is always written.
			if (Brarito.CalraVia.Common.Logger.Log.IsOpened)
			{
				Brarito.CalraVia.Common.Logger.Log.WriteMessage(Assembly.GetExecutingAssembly().ManifestModule.Name, functionName, message);
			}
			// "hh" is a 12-hour clock with no AM/PM marker, so morning and evening entries look
			// alike. Flushing on every call keeps lines from being lost if the process ends
			// suddenly.
			Trace.WriteLine(string.Format("{0} ---- [{1}] {2}", DateTime.Now.ToString("hh:mm:ss:fff"), functionName, message));
			Trace.Flush();
		}

		/// <summary>
		/// Writes a log message to opened session and to debug output window of Visual Studio.
		/// </summary>
		/// <param name="functionName">The function name where log operation is performed.</param>
		/// <param name="message">Log prompt.</param>
		/// <param name="data">More data to prompt.</param>
		public static void Log(string functionName, string message, string data)
		{
			if (Brarito.CalraVia.Common.Logger.Log.IsOpened)
			{
				Brarito.CalraVia.Common.Logger.Log.WriteMessage(Assembly.GetExecutingAssembly().ManifestModule.Name, functionName, message, data);
			}
			// Only the message goes to Trace; the data argument reaches the shared logger alone.
			Trace.WriteLine(string.Format("{0} ---- [{1}] {2}", DateTime.Now.ToString("hh:mm:ss:fff"), functionName, message));
			Trace.Flush();
		}

		/// <summary>
		/// Writes a log message to opened session and to debug output window of Visual Studio.
		/// </summary>
		/// <param name="applicationName">The external module name to log (for example myModule.exe).</param>
		/// <param name="functionName">The function name where log operation is performed.</param>
		/// <param name="message">Log prompt.</param>
		public static void LogExt(string applicationName, string functionName, string message)
		{
			if (Brarito.CalraVia.Common.Logger.Log.IsOpened)
			{
				// The caller's application name is used in place of this assembly's module name.
				Brarito.CalraVia.Common.Logger.Log.WriteMessage(applicationName, functionName, message);
			}
			Trace.WriteLine(string.Format("{0} ---- [{1}] {2}", DateTime.Now.ToString("hh:mm:ss:fff"), functionName, message));
			Trace.Flush();
		}

		/// <summary>
		/// Writes a log message to opened session and to debug output window of Visual Studio.
		/// </summary>
		/// <param name="applicationName">The external module name to log (for example myModule.exe).</param>
		/// <param name="functionName">The function name where log operation is performed.</param>
		/// <param name="message">Log prompt.</param>
		/// <param name="data">More data to prompt.</param>
		public static void LogExt(string applicationName, string functionName, string message, string data)
		{
			if (Brarito.CalraVia.Common.Logger.Log.IsOpened)
			{
				Brarito.CalraVia.Common.Logger.Log.WriteMessage(applicationName, functionName, message, data);
			}
			// As in Log, the data argument is not written to Trace.
			Trace.WriteLine(string.Format("{0} ---- [{1}] {2}", DateTime.Now.ToString("hh:mm:ss:fff"), functionName, message));
			Trace.Flush();
		}
		#endregion
	}
	#endregion
}
