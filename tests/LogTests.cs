/*
 * Checks logging through the program's LOG command, whose lines land in the session the program
 * keeps open, and through Log, FileStreamLogger and TextWriterTraceListenerCustomized directly.
 * The time field is either matched by pattern or cut out.
 */
using System;
using System.IO;
using System.Linq;
using Brarito.CalraVia.Common.Logger;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class LogCommandTests
    {
        [Fact]
        public void LogCommandWritesIntoTheOpenSession()
        {
            using (Page cmd = new Page(9000))
            {
                Assert.Equal("<root op='LOG' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='LOG'><param name='applicationName'>page.js</param><param name='function'>init</param><param name='message'>one line</param><param name='data'> </param></root>"));
                Assert.Equal("<root op='LOG' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='LOG'><param name='applicationName'>page.js</param><param name='function'>init</param><param name='message'>a block</param><param name='data'>d1</param></root>"));
            }
            Assert.True(Log.IsOpened);
            string log = ReadShared(Log.GetPathLogFile());
            // Data of only a space gives one {SLL} line. Data d1 gives an {MLL} block with the
            // data on its own line and a closing {MLL}.
            Assert.Matches(@"\{SLL\}\t\d\d\.\d\d\.\d\d\t\[page\.js\]\t\[init\]\tone line\r\n", log);
            Assert.Matches(@"\{MLL\}\t\d\d\.\d\d\.\d\d\t\[page\.js\]\t\[init\]\ta block\r\nd1\r\n\{MLL\}\r\n", log);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while the open session still holds it for
        /// writing.
        /// </summary>
        public static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Runs after the program has ended, whose /LOG session is the one Log keeps.
    /// </summary>
    [Collection("ZZ log library")]
    public class LogLibraryTests
    {
        [Fact]
        public void SessionLinesFormsAndClose()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vc-log-" + Guid.NewGuid().ToString("N"));
            // The version 2.3.4 in the start line comes from the three numbers, and the file is
            // Rules_ plus today's yyyyMMdd and .log in the folder.
            Log.Open(folder, "Rules", 2, 3, 4);
            Assert.True(Log.IsOpened);
            Log.WriteMessage("M", "F", "single");
            Log.WriteMessage("M", "F", "block", "x\r\ny");
            Log.Close();
            // A second Close is allowed, and the message after it is not written: the expected
            // lines end with the stop line.
            Log.Close();
            Log.WriteMessage("M", "F", "after close");
            Assert.False(Log.IsOpened);
            Assert.Equal(Path.Combine(folder, "Rules_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), Log.GetPathLogFile().Replace('\\', '/'));
            string[] lines = File.ReadAllLines(Log.GetPathLogFile());
            // The regex cuts the time field from each line.
            Assert.Equal(new[] { "{SLL}\t[Rules]\t[Start logging session]\tRules 2.3.4", "{SLL}\t[M]\t[F]\tsingle", "{MLL}\t[M]\t[F]\tblock", "x", "y", "{MLL}", "{SLL}\t[Rules]\t[Stop logging session]\tRules 2.3.4" },
                lines.Select(line => System.Text.RegularExpressions.Regex.Replace(line, @"\t\d\d\.\d\d\.\d\d\t", "\t")));
        }

        [Fact]
        public void FileStreamLoggerAppendsAndCannotRead()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // On a file holding "abc" opened in Append mode, the stream refuses reads and the
            // listener's text goes after the existing content.
            using (FileStreamLogger stream = new FileStreamLogger(path, FileMode.Append))
            {
                Assert.False(stream.CanRead);
                Assert.Throws<NotSupportedException>(() => stream.ReadByte());
                using (TextWriterTraceListenerCustomized listener = new TextWriterTraceListenerCustomized(stream))
                {
                    listener.Write("def");
                    listener.Flush();
                }
            }
            Assert.Equal("abcdef", File.ReadAllText(path));
        }
    }
}
