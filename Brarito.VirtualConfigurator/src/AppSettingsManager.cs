namespace Brarito.VirtualConfigurator
{
	using System;
	using System.Configuration;
	using System.Windows.Forms;

	/// <summary>
	/// Holds connection ports, timeouts and paths read once from the app config. The field
	/// initializers are only fallbacks; the constructor overwrites most of them.
	/// </summary>
	public class AppSettingsManager
	{
		#region FIELDS:PRIVATE
		/// <summary>
		/// Time out for after connection when there is no traffic on socket to discount client (30 seconds).
		/// </summary>
		private int cmdConnectionKeepAliveTime = 30;
		/// <summary>
		/// Port to listen or open monitor session (9000).
		/// </summary>
		private int cmdConnectionPort = 9000;
		/// <summary>
		/// Milliseconds to wait till receive a new chunk of data from openwebnet (A, event) monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		private int cmdConnectionReceiveTimeOut = 200;
		/// <summary>
		/// Milliseconds to wait till send a new chunk of data to openwebnet (S, Command) monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		private int cmdConnectionSendTimeOut = 500;

		/// <summary>
		/// Full path to BT Control Center.
		/// </summary>
		private string guiPath = ReadAppSetting("GUIPath", @".\GUI.exe");
		/// <summary>
		/// Time out for after connection when there is no traffic on socket to discount client (30 seconds).
		/// </summary>
		private int monConnectionKeepAliveTime = 30;
		/// <summary>
		/// Port to listen or open monitor session (9001).
		/// </summary>
		private int monConnectionPort = 9001;
		/// <summary>
		/// Milliseconds to wait till receive a new chunk of data from openwebnet monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		private int monConnectionReceiveTimeOut = 200;
		/// <summary>
		/// Milliseconds to wait till send a new chunk of data to openwebnet monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		private int monConnectionSendTimeOut;

		private int upnpAsyncAnswerTimeout = 10000;
		/// <summary>
		/// Default port to BT Server (20002).
		/// </summary>
		private int webServerPort = 20000;

		/// <summary>
		/// Where is the configuration file to load (configuration.xml).
		/// </summary>
		private string xmlConfigurationFilePath = ReadAppSetting("XMLConfigurationFilePath", @".\Data\Configuration.xml");
		#endregion
		#region CONTRUCTORS
		/// <summary>
		/// Initializes a new instance of the AppSettingsManager class.
		/// </summary>
		public AppSettingsManager()
		{
			// The default strings given here are the values that apply when a key is missing. They
			// replace the field initializers, so the port becomes 20002, not 20000.
			webServerPort = ReadNumericAppSetting("CalraViaServerPort", "20002");
			monConnectionPort = ReadNumericAppSetting("MonConnectionPort", "9001");
			monConnectionReceiveTimeOut = ReadNumericAppSetting("MonConnectionReceiveTimeOut", "1000");
			monConnectionSendTimeOut = ReadNumericAppSetting("MonConnectionSendTimeOut", "1000");
			// The keep-alive is configured in seconds and stored in milliseconds, so 15 becomes
			// 15000. The multiplication is done in int, so up to 2147483 seconds fit.
			monConnectionKeepAliveTime =
				ReadNumericAppSetting("MonConnectionKeepAliveTime", "15") * 1000;
			cmdConnectionPort = ReadNumericAppSetting("CmdConnectionPort", "9000");
			cmdConnectionReceiveTimeOut = ReadNumericAppSetting("CmdConnectionReceiveTimeOut", "1000");
			cmdConnectionSendTimeOut = ReadNumericAppSetting("CmdConnectionSendTimeOut", "1000");
			cmdConnectionKeepAliveTime =
				ReadNumericAppSetting("CmdConnectionKeepAliveTime", "15") * 1000;
			// Milliseconds; 30000 when the key is missing.
			upnpAsyncAnswerTimeout = ReadNumericAppSetting("UPnPAsyncAnswerTimeout", "30000");
		}

		public static string ReadAppSetting(string key, string defaultValue)
		{
			// Any failure leaves the default, including a missing key whose null value throws on
			// ToString. The default itself is returned without placeholder expansion.
			string value = defaultValue;
			try
			{
				value = System.Configuration.ConfigurationManager.AppSettings[key].ToString();
				// Each placeholder is replaced with the matching special folder path, for example
				// "%Program Files%\x.exe" becomes the real Program Files folder followed by
				// \x.exe.
				if (value.IndexOf("%Program Files%") != -1) value = value.Replace("%Program Files%",
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
				if (value.IndexOf("%ApplicationData%") != -1) value = value.Replace("%ApplicationData%",
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
				if (value.IndexOf("%CommonApplicationData%") != -1) value = value.Replace("%CommonApplicationData%",
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
				if (value.IndexOf("%LocalApplicationData%") != -1) value = value.Replace("%LocalApplicationData%",
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
				if (value.IndexOf("%Personal%") != -1) value = value.Replace("%Personal%",
					System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
			}
			catch
			{
			}
			return value;
		}

		/// <summary>
		/// Values must fit in an int, so any TCP port such as 40000 is read as configured. A value
		/// that fails to convert falls back to the default. If the default also fails, the result
		/// is 0.
		/// </summary>
		public static int ReadNumericAppSetting(string key, string defaultValue)
		{
			int returnVal = 0;
			string appSetting = ReadAppSetting(key, defaultValue);
			try
			{
				returnVal = Convert.ToInt32(appSetting);
			}
			catch
			{
				try
				{
					returnVal = Convert.ToInt32(defaultValue);
				}
				catch
				{
				}
			}
			return returnVal;
		}
		#endregion

		#region PROPERTIES
		/// <summary>
		/// Time out for after connection when there is no traffic on socket to discount client (30 seconds).
		/// </summary>
		public int CmdConnectionKeepAliveTime
		{
			get { return cmdConnectionKeepAliveTime; }
		}
		/// <summary>
		/// Port to listen or open monitor session (9000).
		/// </summary>
		public int CmdConnectionPort
		{
			get { return this.cmdConnectionPort; }
		}
		/// <summary>
		/// Milliseconds to wait till receive a new chunk of data from openwebnet GUI.
		/// 1000 milliseconds = 1 second
		/// </summary>
		public int CmdConnectionReceiveTimeOut
		{
			get { return this.cmdConnectionReceiveTimeOut; }
		}
		/// <summary>
		/// Milliseconds to wait till send a new chunk of data to openwebnet GUI.
		/// 1000 milliseconds = 1 second
		/// </summary>
		public int CmdConnectionSendTimeOut
		{
			get { return this.cmdConnectionSendTimeOut; }
		}
		/// <summary>
		/// Full path to BT Control Center.
		/// </summary>
		public string GUIPath
		{
			get { return guiPath; }
		}
		/// <summary>
		/// Time out for after connection when there is no traffic on socket to discount client (30 seconds).
		/// </summary>
		public int MonConnectionKeepAliveTime
		{
			get { return monConnectionKeepAliveTime; }
		}
		/// <summary>
		/// Port to listen or open monitor session (9001).
		/// </summary>
		public int MonConnectionPort
		{
			get { return this.monConnectionPort; }
		}
		/// <summary>
		/// Milliseconds to wait till receive a new chunk of data from openwebnet monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		public int MonConnectionReceiveTimeOut
		{
			get { return this.monConnectionReceiveTimeOut; }
		}
		/// <summary>
		/// Milliseconds to wait till send a new chunk of data to openwebnet monitor.
		/// 1000 milliseconds = 1 second
		/// </summary>
		public int MonConnectionSendTimeOut
		{
			get { return this.monConnectionSendTimeOut; }
		}
		public int UPnPAsyncAnswerTimeout
		{
			get { return upnpAsyncAnswerTimeout; }
		}
		/// <summary>
		/// Default port to BT Server (20002).
		/// </summary>
		public int WebServerPort
		{
			get { return this.webServerPort; }
		}
		/// <summary>
		/// Where is the configuration file to load (configuration.xml).
		/// </summary>
		public string XmlConfigurationFilePath
		{
			get { return xmlConfigurationFilePath; }
		}
		#endregion

	}
}
