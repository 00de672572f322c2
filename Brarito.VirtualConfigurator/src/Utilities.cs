/*
 * Switches the calling thread's UI culture from a display language name and returns the previous
 * culture, so the caller can restore it afterwards.
 */
namespace Brarito.VirtualConfigurator
{
	using System.Threading;
	using System.Globalization;

	public static class Utilities
	{
		#region PUBLIC METHODS
		/// <summary>
		/// Sets current thread language.
		/// </summary>
		/// <param name="language">Language name to set to current thread.</param>
		/// <returns>Old language to restore it.</returns>
		public static CultureInfo SelectThreadLanguage(string language)
		{
			// Captured before the switch, so the returned value is the culture in effect on entry.
			CultureInfo result = Thread.CurrentThread.CurrentUICulture;
			CultureInfo culture;
			switch (language)
			{
				case "Francais":
					culture = new CultureInfo("fr-FR");
					break;
				case "Italiano":
					culture = new CultureInfo("it-IT");
					break;
				case "English":
					culture = new CultureInfo("en-US");
					break;
				case "Espanol":
					culture = new CultureInfo("es-ES");
					break;
				case "Deutsch":
					culture = new CultureInfo("de-DE");
					break;
				case "Nederlands":
					culture = new CultureInfo("nl-NL");
					break;
				case "Portugues":
					culture = new CultureInfo("pt-PT");
					break;
				// Any name not matched exactly falls back to Italian, including null or a
				// different casing such as "english".
				default:
					culture = new CultureInfo("it-IT");
					break;
			}
			// Only the UI culture changes; CurrentCulture, which drives number and date
			// formatting, is left as it was.
			Thread.CurrentThread.CurrentUICulture = culture;
			return result;
		}
		#endregion
	}
}
