namespace Brarito.VirtualConfigurator
{
	using System;
	using System.Linq;
	/// <summary>
	/// This class encapsulates all the knowledge about OpenWebNet syntax.
	/// It also adds some OWN functions to calculate values needed in OwnString.
	/// </summary>
	public class OpenCmd
	{
		#region ACK AND NACK STRING CONSTANTS
		/// <summary>
		/// Positive answer from opned (*#*1##).
		/// </summary>
		public static readonly string ACK = "*#*1##";
		/// <summary>
		/// Starting of a command session (pipe).
		/// *99*0##
		/// </summary>
		public static readonly string ID_SEQ_START_SESSION_CMD = "*99*0##";
		/// <summary>
		/// Starting of a listening (monitor) session (pipe).
		/// *99*1##
		/// </summary>
		public static readonly string ID_SEQ_START_SESSION_MON = "*99*1##";
		/// <summary>
		/// Negative answer from OpenD (*#*0##).
		/// </summary>
		public static readonly string NACK = "*#*0##";
		#endregion

		#region FUNCTIONS
		/// <summary>
		/// Extract the pure numbers from raw openwebnet string.
		/// </summary>
		/// <example>*#{0}##=>{0}</example>
		/// <param name="seq1"></param>
		/// <returns></returns>
		public static string ExtractDigitsFromSeq1(string seq1)
		{
			// Drops the two leading and two trailing characters, so "*#1234##" gives "1234". Input
			// shorter than four characters throws.
			return seq1.Substring(2, seq1.Length - 4);
		}
		/// <summary>
		/// Build the new sequence of who identify a log-in (command) session (openwebnet 1.2) -new firmware
		/// </summary>
		/// <example>*#{0}##</example>
		public static string ID_SEQ2(long seq2)
		{
			// The number 42 gives "*#42##". ExtractDigitsFromSeq1 turns this back into "42".
			return string.Format("*#{0}##", seq2);
		}

		/// <summary>
		/// Build the new sequence of who identify a log-in (command) session (openwebnet 1.2) -new firmware
		/// </summary>
		/// <example>*#{0}##</example>
		public static string ID_SEQ2(string seq2)
		{
			return string.Format("*#{0}##", seq2);
		}

		/// <summary>
		/// Determines if a string is equal to ID_SEQ1 message of new firmware OpenDs software.
		/// </summary>
		/// <param name="seq1">The string to check.</param>
		/// <returns>True if it's an ID_SEQ1 message.</returns>
		public static bool IsID_SEQ1(string seq1)
		{
			/* *#xx#*123456**2## (MON)
			 * *#yy##             (CMD)
			 */
			if (seq1.Length < 5)
				return false;
			// The length check above guarantees that both Substring calls have at least five
			// characters to work on.
			if (seq1.Substring(0, 2) != "*#")
				return false;
			if (seq1.Substring(seq1.Length - 2, 2) != "##")
				return false;
			// A body that is not a number, such as the monitor form "*#xx#*123456**2##" or ACK
			// "*#*1##", gives false. A zero body is rejected because "*#0##" has the same shape
			// as NACK.
			int body;
			if (!Int32.TryParse(seq1.Substring(2, seq1.Length - 4), out body) || body == 0)
				return false;

			return true;
		}
		#endregion
	}
}
