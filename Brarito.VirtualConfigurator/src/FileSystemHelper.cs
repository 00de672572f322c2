using System.Reflection;

namespace Brarito.VirtualConfigurator
{
	/// <summary>
	/// File system static helper
	/// </summary>
	public static class FileSystemHelper
	{
		/// <summary>
		/// Brand name
		/// </summary>
		public static readonly string Brand = "Contoso";

		/// <summary>
		/// Log path
		/// </summary>
		public static string LogPath = string.Format(
								@"{0}\{1}\{2}_{3}{4}\Logs",
								System.Environment.GetFolderPath(
								System.Environment.SpecialFolder.Personal),
								Brand,
								Assembly.GetExecutingAssembly().GetName().Name,
								Assembly.GetExecutingAssembly().GetName().Version.Major.ToString("D2"),
								Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString("D2"));
	}
}
