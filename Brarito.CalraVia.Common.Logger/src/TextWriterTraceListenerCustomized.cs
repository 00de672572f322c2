using System;
using System.Diagnostics;
using System.IO;

namespace Brarito.CalraVia.Common.Logger
{
    /// <summary>
    /// Trace listener that writes to a text writer or stream.
    /// </summary>
    public class TextWriterTraceListenerCustomized : TextWriterTraceListener
    {
        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener()"/>
        /// </summary>
        public TextWriterTraceListenerCustomized()
            : base()
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(Stream)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(Stream stream)
            : base(stream)
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(String)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(String path)
            : base(path)
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(TextWriter)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(TextWriter writer)
            : base(writer)
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(Stream,String)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(Stream stream, String name)
            : base(stream, name)
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(String,String)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(String path, String name)
            : base(path, name)
        {
        }

        /// <summary>
        /// <see cref="TextWriterTraceListener.TextWriterTraceListener(TextWriter,String)"/>
        /// </summary>
        public TextWriterTraceListenerCustomized(TextWriter writer, String name)
            : base(writer, name)
        {
        }
    }
}
