/*
 * Wraps a raw integer window handle as an IWin32Window, for APIs that expect an owner window.
 */
namespace Brarito.VirtualConfigurator
{
	using System; using System.Collections.Generic; using System.Linq;
	using System.Text; using System.Windows.Forms; using System.Diagnostics;
	public class Win32Handle:IWin32Window
	{
		#region FIELDS:PRIVATE
		private int handle;
		#endregion

		#region CONSTRUCTOR
		public Win32Handle(int hWnd)
		{
			handle=hWnd;
		}
		#endregion

		#region PROPERTIES
		public IntPtr Handle
		{
			// Widens the stored int to IntPtr on each read.
			get { return (IntPtr)this.handle; }
		}
		#endregion
	}
}
