using System;
using System.IO;
using System.Text;

namespace Brarito.CalraVia.Common.Logger
{
    /// <summary>
    /// This module describes the class which performs control registration and saves te log to a stream.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Object that represents the name of the application.
        /// </summary>
        private static string _applicationName = String.Empty;

        /// <summary>
        /// Object that represents the log file stream.
        /// </summary>
        private static FileStream logStream = null;

        /// <summary>
        /// Object that represents the version.
        /// </summary>
        private static int _version;

        /// <summary>
        /// Object that represents the release.
        /// </summary>
        private static int _release;

        /// <summary>
        /// Object that represents the build.
        /// </summary>
        private static int _build;

        /// <summary>
        /// Object that represents the opening of the stream.
        /// </summary>
        private static bool _isOpened = false;

        /// <summary>
        /// Object that represents the log folder.
        /// </summary>
        private static string _logFolder = String.Empty;

        /// <summary>
        /// Object that represents the file name.
        /// </summary>
        private static string _fileName;

        /// <summary>
        /// Function to select the class stream.
        /// </summary>
        /// <param name="applicationName">Application name.</param>
        /// <param name="version">Version label.</param>
        /// <param name="release">Release label.</param>
        /// <param name="build">Build label.</param>
        public static void Open(String applicationName, int version, int release, int build)
        {
            _applicationName = applicationName;
            _version = version;
            _release = release;
            _build = build;
            // The folder is Documents\Calravia\<name>_<VVRR>\Logs, with version and release padded
            // to two digits; version 1 and release 5 give "name_0105".
            DirectoryInfo logDir = new DirectoryInfo(
                String.Format(
                "{0}\\Calravia\\{1}_{2:00}{3:00}\\Logs",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                _applicationName,
                _version,
                _release));

            // Create also builds any missing parent folders, so the first run makes the whole
            // Calravia tree.
            if (!logDir.Exists)
                logDir.Create();
            //composizione del nome
            string fileName = String.Format(
                "{0}\\Calravia\\{1}_{2:00}{3:00}\\Logs\\{4}_{5}.log",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                _applicationName,
                _version,
                _release,
                _applicationName,
                DateTime.Now.ToString("yyyyMMdd"));

            _fileName = fileName;
            // ReadWrite sharing lets other processes and viewers keep the file open while it is
            // being written, and lets two sessions on the same day both open it.
            logStream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Moving to the end keeps the earlier sessions of the day in place; OpenOrCreate alone
            // would write over them from the start.
            logStream.Position = logStream.Length;
            if (logStream != null)
            {
                _isOpened = true;
                // The session header is written only after _isOpened is set, and the build number
                // appears only in the session start and stop lines.
                WriteMessage(_applicationName,
                             "Start logging session",
                             String.Format(
                             "{0} {1}.{2}.{3}",
                             _applicationName,
                             _version,
                             _release,
                             _build));
            }
        }

        /// <summary>
        /// This function allows you to select the class stream.
        /// </summary>
        /// <param name="logFolder">The specified log directory.</param>
        /// <param name="applicationName">Application name.</param>
        /// <param name="version">Version label.</param>
        /// <param name="release">Release label.</param>
        /// <param name="build">Build label.</param>
        public static void Open(string logFolder, String applicationName, int version, int release, int build)
        {
            _logFolder = logFolder;
            _applicationName = applicationName;
            _version = version;
            _release = release;
            _build = build;
            DirectoryInfo logDir = new DirectoryInfo(logFolder);

            if (!logDir.Exists)
                logDir.Create();
            //composizione del nome

            string fileName = String.Format(
                "{0}\\{1}_{2}.log",
                logFolder,
                _applicationName,
                DateTime.Now.ToString("yyyyMMdd"));

            _fileName = fileName;
            // If the file is locked without sharing or the path is invalid, File.Open throws, and
            // _isOpened stays false from before.
            logStream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            logStream.Position = logStream.Length;
            if (logStream != null)
            {
                _isOpened = true;
                WriteMessage(_applicationName,
                             "Start logging session",
                             String.Format(
                             "{0} {1}.{2}.{3}",
                             _applicationName,
                             _version,
                             _release,
                             _build));
            }
        }
        /// <summary>
        /// Function to close the stream.
        /// </summary>
        public static void Close()
        {
            // The stop line has to be written before the stream is closed; after Close,
            // StreamWriteLine skips the write because CanWrite is false.
            WriteMessage(_applicationName,
                        "Stop logging session",
                        String.Format(
                        "{0} {1}.{2}.{3}",
                        _applicationName,
                        _version,
                        _release,
                        _build));
            _isOpened = false;
            // CanWrite is false on a stream that is already closed, so a second Close only adds no
            // text and does not throw.
            if (logStream != null && logStream.CanWrite)
            {
                logStream.Flush();
                logStream.Close();
            }
        }
        /// <summary>
        /// This function writes a message in the stream.
        /// </summary>
        /// <param name="moduleName">The name of the module.</param>
        /// <param name="methodName">The name of the method.</param>
        /// <param name="information">Information to log.</param>
        public static void WriteMessage(String moduleName, String methodName, String information)
        {
            WriteMessage(moduleName, methodName, information, String.Empty);
        }
        /// <summary>
        /// This funzction allows you to write a message in the stream.
        /// </summary>
        /// <param name="moduleName">The name of the module.</param>
        /// <param name="methodName">The name of the method.</param>
        /// <param name="information">Information to log.</param>
        /// <param name="data">Additional data.</param>
        public static void WriteMessage(String moduleName, String methodName, String information, String data)
        {
            // An empty data string gives a single line tagged {SLL}. Any other data gives an {MLL}
            // header, then the data, then a closing {MLL} line, so a reader can find the block of
            // several lines.
            if (data == String.Empty)
                StreamWriteLine(
                    String.Format(
                    "{0}\t{1}\t[{2}]\t[{3}]\t{4}\r\n",
                    "{SLL}",
                    DateTime.Now.ToString("HH.mm.ss"),
                    moduleName,
                    methodName,
                    information));
            else
            {
                StreamWriteLine(
                    String.Format(
                    "{0}\t{1}\t[{2}]\t[{3}]\t{4}\r\n",
                    "{MLL}",
                    DateTime.Now.ToString("HH.mm.ss"),
                    moduleName,
                    methodName,
                    information));
                // Data is written as it is, so line breaks inside it remain inside the {MLL}
                // block.
                StreamWriteLine(data + "\r\n");
                StreamWriteLine("{MLL}\r\n");
            }
        }

        /// <summary>
        /// Function to insert a line in the log file stream.
        /// </summary>
        /// <param name="line">Linea da inserire.</param>
        private static void StreamWriteLine(string line)
        {
            // ASCII turns every character outside 0-127 into '?', so accented or other non-ASCII
            // text is lost in the file.
            Encoding enc = Encoding.ASCII;
            // Writing before Open or after Close is silently dropped, not reported as an error.
            if (logStream != null && logStream.CanWrite)
            {
                logStream.Write(enc.GetBytes(line), 0, enc.GetByteCount(line));
                // Each line is flushed at once so the file stays up to date for readers and keeps
                // what was written if the process ends without Close.
                logStream.Flush();
            }
        }
        /// <summary>
        /// Metodo che permette di ottenere il percorso completo al file di log.
        /// </summary>
        /// <returns>Restituisce il percorso completo al file di log.</returns>
        public static string GetPathLogFile()
        {
            return _fileName;
        }

        /// <summary>
        /// Gets a value indicating if the logger is opened.
        /// </summary>
        public static bool IsOpened
        {
            get { return _isOpened; }
        }
    }
}
