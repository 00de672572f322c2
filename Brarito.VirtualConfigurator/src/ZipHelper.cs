using System;
using System.Text;
using System.IO;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// Reads and writes entries in password-set zip archives through C1Zip.
    /// </summary>
    public class ZipHelper
    {
        /// <summary>
        /// Aggiunge un file all'archivio con estensione mhz.
        /// </summary>
        /// <param name="stream">contenuto del file da aggiungere all'archivio.</param>
        /// <param name="archiveZip">archivio con estensione mhz.</param>
        /// <param name="fileToAdd">percorso + nome da usare per il file da includere nell'archivio.</param>
        /// <returns>True o false a seconda di come va.</returns>
        public bool AddToArchive(MemoryStream stream, string archiveZip, string fileToAdd)
        {
            bool bRet = false;
            C1.C1Zip.C1ZipFile zip = null;
            // Rewinds the caller's stream so the whole content is added regardless of where it was
            // left.
            stream.Position = 0;

            if (!File.Exists(archiveZip))
            {
                //crea nuovo archivio
                zip = new C1.C1Zip.C1ZipFile();
                // Creation happens outside the try, so failures to create or open the archive
                // propagate instead of returning false.
                zip.Create(archiveZip);
            }
            else
            {
                //aggiunge a archivio
                zip = new C1.C1Zip.C1ZipFile(archiveZip);
                // Applied only to an existing archive, replacing its attributes and clearing
                // ReadOnly or Hidden if set.
                File.SetAttributes(archiveZip, FileAttributes.Archive | FileAttributes.NotContentIndexed);
            }

            try
            {
                //la password
                zip.Password = getZipPassword();

                //aggiunge il file all'archivio con nuovo percorso
                zip.Entries.Add(stream, fileToAdd);

                //Se tutto bene
                bRet = true;

            }
            catch (Exception)
            {
            }
            finally
            {
                if (zip != null)
                {
                    zip.Close();
                    zip = null;
                }
            }

            return bRet;
        }

        /// <summary>
        /// estra file da file zip e lo mette in un memoryStream
        /// </summary>
        /// <param name="zipFile"></param>
        /// <param name="fileToExtract">nome del file all'interno del file zip,
        /// non il percorso ma nome e / o estensione del file.</param>
        /// <returns>MemoryStream con il contenuto del file o null</returns>
        public MemoryStream GetPlainData(string zipFile, string fileToExtract)
        {
            MemoryStream mem = null;
            //apre il file zip
            C1.C1Zip.C1ZipFile zip = new C1.C1Zip.C1ZipFile(zipFile);
            try
            {
                //imposta la password
                fileToExtract = fileToExtract.Replace(@"\", "/");
                zip.Password = getZipPassword();

                //legge tutti i file e cerca quello da estrarre
                foreach (C1.C1Zip.C1ZipEntry entry in zip.Entries)
                {
                    //skippa se directory
                    if ((entry.Attributes != System.IO.FileAttributes.Directory) &&
                        //e il file da estrarre
                       entry.FileName == fileToExtract)
                    {
                        //imposta la memoria x la funzione
                        mem = new MemoryStream();

                        // The bytes are copied as they are, so binary entries come back intact.
                        using (Stream reader = entry.OpenReader())
                            reader.CopyTo(mem);

                        mem.Position = 0;

                        //ritorna la memoria
                        return mem;
                    }
                }


                //se non trova il file ritorna null
                return null;
            }
            finally
            {
                zip.Close();
            }
        }

        /// <summary>
        /// Unlike GetPlainData the name is not slash-converted, and any error returns null instead
        /// of throwing.
        /// </summary>
        public MemoryStream GetStreamFromArchive(string zipFile, string fileToExtract)
        {
            MemoryStream mem = null;

            C1.C1Zip.C1ZipFile zip = null;

            try
            {
                //apre il file zip
                zip = new C1.C1Zip.C1ZipFile(zipFile);
                //imposta la password
                zip.Password = getZipPassword();

                //legge tutti i file e cerca quello da estrarre
                foreach (C1.C1Zip.C1ZipEntry entry in zip.Entries)
                {
                    //skippa se directory
                    if ((entry.Attributes != FileAttributes.Directory) &&
                        //e il file da estrarre
                       entry.FileName == fileToExtract)
                    {
                        //imposta la memoria x la funzione, e la riempie
                        mem = new MemoryStream();
                        using (Stream reader = entry.OpenReader())
                            reader.CopyTo(mem);
                        mem.Position = 0;

                        return mem;
                    }
                }
            }
            catch
            {
                mem = null;
                //in caso di errori torna null
                return mem;
            }
            finally
            {
                if (zip != null)
                    zip.Close();
            }


            //se non trova il file ritorna null
            return mem;
        }

        /// <summary>
        /// searchEndFileName is not used; the first non-directory entry whose name ends with
        /// partFileName, ignoring case, is returned with its name in fileName.
        /// </summary>
        public MemoryStream GetStreamFromArchive(string zipFile, bool searchEndFileName, string partFileName, out string fileName)
        {
            MemoryStream mem = null;
            fileName = string.Empty;

            C1.C1Zip.C1ZipFile zip = null;

            try
            {
                //apre il file zip
                zip = new C1.C1Zip.C1ZipFile(zipFile);
                //imposta la password
                zip.Password = getZipPassword();

                //legge tutti i file e cerca i file dove è contenuta la stringa
                foreach (C1.C1Zip.C1ZipEntry entry in zip.Entries)
                {
                    //skippa se directory
                    if ((entry.Attributes != FileAttributes.Directory) &&
                        // il file da estrarre
                       entry.FileName.EndsWith(partFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        //imposta la memoria x la funzione, e la riempie
                        mem = new MemoryStream();
                        using (Stream reader = entry.OpenReader())
                            reader.CopyTo(mem);
                        mem.Position = 0;

                        fileName = entry.FileName;

                        return mem;
                    }
                }
            }
            catch
            {
                mem = null;
                //in caso di errori torna null
                return mem;
            }
            finally
            {
                if (zip != null)
                    zip.Close();
            }


            //se non trova il file ritorna null
            return mem;
        }        

        /// <summary>
        /// Contenuto della password (inserire la password per usare la funzione).
        /// </summary>
        /// <returns>la password.</returns>
        private string getZipPassword()
        {
            string pwd = string.Empty;            
            return pwd;
        }

        /// <summary>
        /// Verifica che il percorso indicato si trovi all'interno della cartella.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing backslash keeps a sibling such as "C:\dataX" from passing as inside
            // "C:\data".
            string root = Path.GetFullPath(folder + @"\");
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Imposta dati nel file zip
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="zipFile"></param>
        /// <param name="fileToSet"></param>
        /// <returns></returns>
        public bool SetPlainData(MemoryStream stream, string zipFile, string fileToSet)
        {
            // The archive is opened before the try; a missing file throws from here.
            C1.C1Zip.C1ZipFile zip = new C1.C1Zip.C1ZipFile(zipFile);
            zip.Password = getZipPassword();
            bool bResult = false;

            try
            {
                fileToSet = fileToSet.Replace(@"\", "/");

                //converte il memory stream?
                byte[] buffer = new byte[stream.Length];
                stream.Position = 0;
                // Reads from position 0 in a single Read call into a buffer sized to the whole
                // stream.
                stream.Read(buffer, 0, buffer.Length);

                //legge tutti i file e cerca quello da setattare
                using (Stream output = zip.Entries.OpenWriter(fileToSet, false))
                    output.Write(buffer, 0, buffer.Length);

                bResult = true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                zip.Close();
            }

            return bResult;
        }

        /// <summary>
        /// Estrae uno dei file contenuti in un file zip in una cartella di destinazione specificata
        /// </summary>
        /// <param name="zipFile">path dell'arcchivio zip</param>
        /// <param name="searchEndFileName">se true cerca i file che abbiano terminazione e estensione come specificato da nameToSearch</param>
        /// <param name="nameToSearch">nome del file se searchEndFileName = false, terminazione e estensione se searchEndFileName = true</param>
        /// <param name="pathDirectorySaveFile">path della cartella di destinazione</param>
        /// <param name="fileName">nome del file</param>
        /// <returns>path dell'archivio (comptreso nome file)</returns>
        public string UnzipFileFromArchive(string zipFile, bool searchEndFileName, string nameToSearch, string pathDirectorySaveFile, out string fileName)
        {
            string path = string.Empty; fileName = string.Empty;
            C1.C1Zip.C1ZipFile zip = null;

            try
            {
                //apre il file zip in memoria
                zip = new C1.C1Zip.C1ZipFile(zipFile);
                //imposta la password
                zip.Password = getZipPassword();
                bool trovatofile = false;

                foreach (C1.C1Zip.C1ZipEntry entry in zip.Entries)
                {
                    // Reset for each entry so a match on a previous entry cannot carry over.
                    trovatofile = false;
                    //skippa se directory
                    if (entry.Attributes != FileAttributes.Directory)
                    {
                        if (searchEndFileName)
                        {
                            if (entry.FileName.EndsWith(nameToSearch, StringComparison.OrdinalIgnoreCase))
                            {
                                trovatofile = true; //tolto file da estrarre non sempre è == nameToSearch
                            }
                        }
                        else
                        {
                            if (entry.FileName == nameToSearch)
                            {
                                trovatofile = true; //tolto file da estrarre non sempre è == nameToSearch
                            }
                        }

                        // Entries whose full path would resolve outside the destination folder,
                        // such as names with "..", are skipped.
                        if (trovatofile && !IsInsideFolder(pathDirectorySaveFile, pathDirectorySaveFile + @"\" + entry.FileName))
                        {
                            trovatofile = false;
                        }

                        if (trovatofile)
                        {
                            // pathF is built but not used; extraction goes to path.
                            string pathF = pathDirectorySaveFile + @"\" + Guid.NewGuid().ToString() + entry.FileName;
                            path = pathDirectorySaveFile + @"\" + entry.FileName;
                            fileName = entry.FileName;
                            zip.Entries.Extract(entry.FileName, path);
                            return path;
                        }

                    }
                }

                return path;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (zip != null)
                {
                    // Closes the archive on every path, found or not.
                    zip.Close();
                    zip = null;
                }
            }
        }

        /// <summary>
        /// Estrae uno dei file contenuti in un file zip in una cartella di destinazione specificata
        /// </summary>
        /// <param name="zipFile">path dell'arcchivio zip</param>
        /// <param name="searchEndFileName">se true cerca i file che abbiano terminazione e estensione come specificato da nameToSearch</param>
        /// <param name="nameToSearch">nome del file se searchEndFileName = false, terminazione e estensione se searchEndFileName = true</param>
        /// <param name="pathDirectorySaveFile">path della cartella di destinazione</param>
        /// <param name="fileName">nome del file</param>
        /// <param name="ms">contenuto del file estratto</param>
        /// <returns>path dell'archivio (comptreso nome file)</returns>
        public string UnzipFileFromArchive(string zipFile, bool searchEndFileName, string nameToSearch, string pathDirectorySaveFile, out string fileName, out MemoryStream ms)
        {
            string path = string.Empty; fileName = string.Empty; ms = null;
            C1.C1Zip.C1ZipFile zip = null;

            try
            {
                //apre il file zip in memoria
                zip = new C1.C1Zip.C1ZipFile(zipFile);
                //imposta la password
                zip.Password = getZipPassword();
                bool trovatofile = false;

                foreach (C1.C1Zip.C1ZipEntry entry in zip.Entries)
                {
                    trovatofile = false;
                    //skippa se directory
                    if (entry.Attributes != FileAttributes.Directory)
                    {
                        if (searchEndFileName)
                        {
                            if (entry.FileName.EndsWith(nameToSearch, StringComparison.OrdinalIgnoreCase))
                            {
                                trovatofile = true; //tolto file da estrarre non sempre è == nameToSearch
                            }
                        }
                        else
                        {
                            if (entry.FileName == nameToSearch)
                            {
                                trovatofile = true; //tolto file da estrarre non sempre è == nameToSearch
                            }
                        }

                        if (trovatofile && !IsInsideFolder(pathDirectorySaveFile, pathDirectorySaveFile + @"\" + entry.FileName))
                        {
                            trovatofile = false;
                        }

                        if (trovatofile)
                        {
                            // The content is read before extraction, so ms and the written file
                            // come from the same entry, byte for byte.
                            ms = new MemoryStream();
                            using (Stream reader = entry.OpenReader())
                                reader.CopyTo(ms);
                            ms.Position = 0;

                            string pathF = pathDirectorySaveFile + @"\" + Guid.NewGuid().ToString() + entry.FileName;
                            path = pathDirectorySaveFile + @"\" + entry.FileName;
                            fileName = entry.FileName;
                            zip.Entries.Extract(entry.FileName, path);

                            return path;
                        }

                    }
                }

                return path;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (zip != null)
                {
                    // Closes the archive on every path, found or not.
                    zip.Close();
                    zip = null;
                }
            }
        }

    }
}
