using Brarito.CalraVia.Common.Logger;

namespace CalraVia.Logger
{
    /// <summary>
    /// Instance face of the Log session for the discovery library: {SLL} and {MLL} lines go to
    /// Log.WriteMessage, and the session is the one Log keeps for the process.
    /// </summary>
    public class BtLogger
    {
        private string name;
        private int major;
        private int minor;
        private int revision;
        private string logPath;
        private bool logging;
        private bool sessionOwner;

        public BtLogger(string name, int major, int minor, int revision, string logPath)
        {
            this.name = name;
            this.major = major;
            this.minor = minor;
            this.revision = revision;
            this.logPath = logPath;
        }

        /// <summary>
        /// Opens the Log session in LogPath unless one is already open, which is then shared.
        /// </summary>
        public void StartLog()
        {
            if (!Log.IsOpened)
            {
                Log.Open(logPath, name, major, minor, revision);
                sessionOwner = true;
            }
            logging = true;
        }

        /// <summary>
        /// Stops writing; the session is closed only when this logger opened it.
        /// </summary>
        public void StopLog()
        {
            if (sessionOwner && Log.IsOpened)
                Log.Close();
            sessionOwner = false;
            logging = false;
        }

        public bool IsLogging()
        {
            return logging && Log.IsOpened;
        }

        public void AppendSLL(string moduleName, string methodName, string information)
        {
            if (IsLogging())
                Log.WriteMessage(moduleName, methodName, information);
        }

        public void AppendMLL(string moduleName, string methodName, string information, string data)
        {
            if (IsLogging())
                Log.WriteMessage(moduleName, methodName, information, data);
        }

        public string LogPath
        {
            get { return logPath; }
            set { logPath = value; }
        }
    }
}
