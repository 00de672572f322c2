// Stand-in for C1.C1Zip, the commercial zip component, which no package registry here serves.
// Only the members ZipHelper calls are here; the archive work is handed on to
// System.IO.Compression. Every change is written to the file at once, so an archive needs no
// closing; adding an entry under a name that exists replaces that entry. The archives here carry
// no password (ZipHelper's is empty), so Password is kept and not applied.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace C1.C1Zip
{
    public class C1ZipFile
    {
        private string fileName;

        public C1ZipFile()
        {
        }

        /// <summary>
        /// Opens an existing archive; a missing file throws.
        /// </summary>
        public C1ZipFile(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("Archive not found", fileName);
            this.fileName = fileName;
        }

        /// <summary>
        /// Creates an empty archive, replacing any file of that name.
        /// </summary>
        public void Create(string fileName)
        {
            this.fileName = fileName;
            using (new ZipArchive(File.Create(fileName), ZipArchiveMode.Create))
            {
            }
        }

        public void Close()
        {
        }

        public string Password { get; set; }

        public C1ZipEntryCollection Entries
        {
            get { return new C1ZipEntryCollection(fileName); }
        }
    }

    public class C1ZipEntryCollection : IEnumerable<C1ZipEntry>
    {
        private readonly string fileName;

        internal C1ZipEntryCollection(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Adds the rest of the stream, from its position, as the entry entryName.
        /// </summary>
        public void Add(Stream stream, string entryName)
        {
            using (ZipArchive archive = ZipFile.Open(fileName, ZipArchiveMode.Update))
            {
                ZipArchiveEntry old = archive.GetEntry(entryName);
                if (old != null)
                    old.Delete();
                using (Stream entry = archive.CreateEntry(entryName).Open())
                    stream.CopyTo(entry);
            }
        }

        /// <summary>
        /// What is written reaches the entry when the returned stream is closed.
        /// </summary>
        public Stream OpenWriter(string entryName, bool dateTime)
        {
            return new EntryWriter(this, entryName);
        }

        public void Extract(string entryName, string destFileName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(fileName))
            using (Stream entry = archive.GetEntry(entryName).Open())
            using (Stream file = File.Create(destFileName))
                entry.CopyTo(file);
        }

        public IEnumerator<C1ZipEntry> GetEnumerator()
        {
            List<C1ZipEntry> entries = new List<C1ZipEntry>();
            using (ZipArchive archive = ZipFile.OpenRead(fileName))
                foreach (ZipArchiveEntry entry in archive.Entries)
                    using (Stream data = entry.Open())
                    {
                        MemoryStream content = new MemoryStream();
                        data.CopyTo(content);
                        entries.Add(new C1ZipEntry(entry.FullName, content.ToArray()));
                    }
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class EntryWriter : MemoryStream
        {
            private readonly C1ZipEntryCollection entries;
            private readonly string entryName;

            public EntryWriter(C1ZipEntryCollection entries, string entryName)
            {
                this.entries = entries;
                this.entryName = entryName;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && CanRead)
                    entries.Add(new MemoryStream(ToArray()), entryName);
                base.Dispose(disposing);
            }
        }
    }

    public class C1ZipEntry
    {
        private readonly byte[] content;

        internal C1ZipEntry(string fileName, byte[] content)
        {
            FileName = fileName;
            this.content = content;
        }

        public string FileName { get; private set; }

        public FileAttributes Attributes
        {
            get { return FileName.EndsWith("/") ? FileAttributes.Directory : FileAttributes.Archive; }
        }

        public Stream OpenReader()
        {
            return new MemoryStream(content, false);
        }
    }
}
