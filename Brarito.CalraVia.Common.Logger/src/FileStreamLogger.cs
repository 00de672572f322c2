using System.IO;

namespace Brarito.CalraVia.Common.Logger
{
    /// <summary>
    /// This class is inherit from FileStream 
    /// indicating that the object is only write modified
    /// because it's appropriate as logger.
    /// </summary>
    public sealed class FileStreamLogger : FileStream
    {
        /// <summary>
        /// <see cref="FileStream.FileStream(string,System.IO.FileMode)"/>
        /// </summary>
        public FileStreamLogger(string path, FileMode mode)
            : base(path, BaseFileMode(mode), FileAccess.Write)
        {
            // Opening with Append would be rejected together with write access, so BaseFileMode
            // asks for OpenOrCreate and this seek puts the position at the end, making every write
            // an append.
            this.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// <see cref="FileStream.FileStream(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare)"/>
        /// </summary>
        public FileStreamLogger(string path, FileMode mode, FileShare share)
            : base(path, BaseFileMode(mode), FileAccess.Write, share)
        {
            this.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// <see cref="FileStream.FileStream(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,int)"/>
        /// </summary>
        public FileStreamLogger(string path, FileMode mode, FileShare share, int bufferSize)
            : base(path, BaseFileMode(mode), FileAccess.Write, share, bufferSize)
        {
            this.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// <see cref="FileStream.FileStream(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,int,bool)"/>
        /// </summary>
        public FileStreamLogger(string path, FileMode mode, FileShare share, int bufferSize, bool isAsync)
            : base(path, BaseFileMode(mode), FileAccess.Write, share, bufferSize, isAsync)
        {
            this.Seek(0, SeekOrigin.End);
        }

        /// <summary>
        /// This object cannot be used for reading.
        /// </summary>
        public override bool CanRead
        {
            // The base stream is opened with write access only, so reading is always refused; this
            // reports that to callers.
            get { return false; }
        }

        /// <summary>
        /// Function to convert the virtual file mode to a real one.
        /// </summary>
        /// <param name="mode">Virtual file mode.</param>
        /// <returns>The given file mode, with Append replaced by OpenOrCreate.</returns>
        private static FileMode BaseFileMode(FileMode mode)
        {
            // Other modes pass through unchanged, so Create or Truncate still empty an existing
            // file before the seek to the end.
            return mode == FileMode.Append ? FileMode.OpenOrCreate : mode;
        }
    }
}
