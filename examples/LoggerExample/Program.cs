// Example of the log library: mono LoggerExample.exe <folder>
// Writes a Log session with an {SLL} and an {MLL} message, then appends a trace line to
// <folder>/trace.txt through a TextWriterTraceListenerCustomized over a FileStreamLogger.
using System;
using System.IO;
using Brarito.CalraVia.Common.Logger;

class Program
{
    static void Main(string[] args)
    {
        Log.Open(args[0], "LoggerExample", 1, 0, 0);
        Log.WriteMessage("LoggerExample", "Main", "A single line");
        Log.WriteMessage("LoggerExample", "Main", "A block", "first line\r\nsecond line");
        Log.Close();
        Console.WriteLine("Log: " + Log.GetPathLogFile());

        string tracePath = Path.Combine(args[0], "trace.txt");
        if (!File.Exists(tracePath))
            File.WriteAllText(tracePath, "An existing line" + Environment.NewLine);
        using (TextWriterTraceListenerCustomized listener = new TextWriterTraceListenerCustomized(new FileStreamLogger(tracePath, FileMode.Append)))
        {
            listener.WriteLine(string.Format("Trace line at {0}", DateTime.Now));
            listener.Flush();
        }
        Console.WriteLine("Trace: " + tracePath);
    }
}
