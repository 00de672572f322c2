/*
 * Checks the file commands the program answers on port 9000: SAVEFILE and OPENFILE on zipped .mhz
 * and plain .xml plants, SAVEXML on Data/Configuration.xml, and EXPORTCSV and EXPORTTXT. It also
 * checks ZipHelper's readers on an archive written directly. SAVEFILE with an empty xPath writes
 * the whole value; with an xPath it puts the value inside every node the path matches.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Brarito.VirtualConfigurator;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class ProjectFileTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder, created by
        /// the constructor.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vc-files-" + Guid.NewGuid().ToString("N"));

        public ProjectFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        private static string Save(string path, string xPath, string value)
        {
            // The value goes in CDATA so its XML reaches the program as text.
            return string.Format("<root op='SAVEFILE'><param name='pathName'>{0}</param><param name='xPath'>{1}</param><param name='value'><![CDATA[{2}]]></param></root>", path, xPath, value);
        }

        private static string Open(string path)
        {
            return string.Format("<root op='OPENFILE'><param name='pathName'>{0}</param></root>", path);
        }

        [Fact]
        public void MhzSavedWholeThenByXPathOpensAgain()
        {
            string mhz = Path.Combine(folder, "plant.mhz");
            using (Page cmd = new Page(9000))
            {
                string saved = string.Format("<root op='SAVEFILE' sk='COMMAND' status='OK'><param name='pathName'>{0}</param></root>", mhz);
                // Saving whole a second time replaces the first content rather than adding to it.
                Assert.Equal(saved, cmd.Ask(Save(mhz, "", "<PLANT><A>1</A><B>2</B></PLANT>")));
                Assert.Equal(saved, cmd.Ask(Save(mhz, "", "<PLANT><A>3</A><B>4</B></PLANT>")));
                Assert.Equal(string.Format("<root op='OPENFILE' sk='COMMAND' status='OK'><param name='pathName'>{0}</param><param name='content'><PLANT><A>3</A><B>4</B></PLANT></param></root>", mhz), cmd.Ask(Open(mhz)));
                // With xPath //A the value replaces the content of A, giving <A><X>9</X></A>.
                Assert.Equal(saved, cmd.Ask(Save(mhz, "//A", "<X>9</X>")));
                Assert.Contains("<param name='content'><PLANT><A><X>9</X></A><B>4</B></PLANT></param>", cmd.Ask(Open(mhz)));
                // A path that matches nothing is refused, and the message names the entry file
                // plant_L3.XML beside the .mhz rather than the .mhz itself.
                Assert.Contains("status='KO'>Errore nel salvataggio del file " + Path.Combine(folder, "plant_L3.XML") + ": xPath invalido", cmd.Ask(Save(mhz, "//NONE", "<X/>")));
            }
            // The .mhz is a zip with one entry, named from the file with _L3.XML added, holding
            // the saved XML as is.
            using (ZipArchive archive = ZipFile.OpenRead(mhz))
            {
                Assert.Equal(new[] { "plant_L3.XML" }, archive.Entries.Select(entry => entry.FullName));
                using (StreamReader reader = new StreamReader(archive.Entries[0].Open()))
                    Assert.Equal("<PLANT><A><X>9</X></A><B>4</B></PLANT>", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ArchiveEntriesComeOutByteForByte()
        {
            // These bytes are not valid UTF-8 text, so any decoding on the way would change them.
            // All four ZipHelper readers must return them unchanged, whether by full entry name or
            // by the _L3.XML form.
            byte[] bytes = { 0xFF, 0xFE, 0x00, 0xC3, 0x28, 0x80 };
            string zip = Path.Combine(folder, "binary.mhz");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry("b_L3.XML").Open())
                entry.Write(bytes, 0, bytes.Length);
            ZipHelper helper = new ZipHelper();
            string name;
            MemoryStream extracted;
            Assert.Equal(bytes, helper.GetPlainData(zip, "b_L3.XML").ToArray());
            Assert.Equal(bytes, helper.GetStreamFromArchive(zip, "b_L3.XML").ToArray());
            Assert.Equal(bytes, helper.GetStreamFromArchive(zip, true, "_L3.XML", out name).ToArray());
            helper.UnzipFileFromArchive(zip, true, "_L3.XML", folder, out name, out extracted);
            Assert.Equal(bytes, extracted.ToArray());
        }

        [Fact]
        public void XmlSavedWholeThenByXPathOpensAgain()
        {
            string xml = Path.Combine(folder, "plant.xml");
            using (Page cmd = new Page(9000))
            {
                // On a plain .xml, an xPath save needs the file to exist, and opening a missing
                // file is refused as invalid.
                Assert.Contains("status='KO'>Errore nel salvataggio del file " + xml + ": il file specificato non esiste", cmd.Ask(Save(xml, "//A", "<X/>")));
                Assert.Contains("status='KO'>Il File selezionato e' invalido", cmd.Ask(Open(xml)));
                Assert.Contains("status='OK'", cmd.Ask(Save(xml, "", "<PLANT><A>1</A><A>2</A></PLANT>")));
                Assert.Contains("status='OK'", cmd.Ask(Save(xml, "//A", "<X>9</X>")));
                XmlDocument reply = new XmlDocument();
                reply.LoadXml(cmd.Ask(Open(xml)));
                // Both A elements matched //A, so both now hold X with 9.
                Assert.Equal(2, reply.SelectNodes("//param[@name='content']/PLANT/A/X[.='9']").Count);
            }
        }

        [Fact]
        public void WithoutPathNameTheDialogsAnswerCancelled()
        {
            const string content = "<param name='content'><PLANT_PROJECT PROJECT_NAME='P'/></param><param name='language'>English</param>";
            using (Page cmd = new Page(9000))
            {
                // Without a pathName parameter, each of the four commands answers KO with the
                // cancelled message.
                Assert.Equal("<root op='OPENFILE' sk='COMMAND' status='KO'>Operazione annullata dall'utente</root>", cmd.Ask("<root op='OPENFILE'/>"));
                Assert.Equal("<root op='SAVEFILE' sk='COMMAND' status='KO'>Operazione annullata dall'utente</root>", cmd.Ask("<root op='SAVEFILE'><param name='xPath'></param><param name='value'><![CDATA[<A/>]]></param></root>"));
                Assert.Equal("<root op='EXPORTCSV' sk='COMMAND' status='KO'>Operazione annullata dall'utente</root>", cmd.Ask("<root op='EXPORTCSV'>" + content + "</root>"));
                Assert.Equal("<root op='EXPORTTXT' sk='COMMAND' status='KO'>Operazione annullata dall'utente</root>", cmd.Ask("<root op='EXPORTTXT'>" + content + "</root>"));
            }
        }

        [Fact]
        public void SaveXmlUpdatesKnownParamsAndRefusesUnknownOnes()
        {
            // SAVEXML edits Data/Configuration.xml under the working folder, so the test keeps its
            // text and writes it back in finally.
            string configuration = Path.GetFullPath(Path.Combine("Data", "Configuration.xml"));
            string original = File.ReadAllText(configuration);
            try
            {
                using (Page cmd = new Page(9000))
                {
                    Assert.Equal("<root op='SAVEXML' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='SAVEXML'><param name='BUILD'>42</param><param name='RELEASE'>7</param></root>"));
                    // A request naming an unknown param is refused as a whole: BUILD stays 42
                    // below, not the 1 sent with NOPE.
                    Assert.Equal("<root op='SAVEXML' sk='COMMAND' status='KO'>Elemento da aggiornare non trovato (NOPE).</root>", cmd.Ask("<root op='SAVEXML'><param name='BUILD'>1</param><param name='NOPE'>1</param></root>"));
                }
                XmlDocument saved = new XmlDocument();
                saved.Load(configuration);
                Assert.Equal("42", saved.SelectSingleNode("//param[@name='BUILD']").InnerText);
                Assert.Equal("7", saved.SelectSingleNode("//param[@name='RELEASE']").InnerText);
            }
            finally
            {
                File.WriteAllText(configuration, original);
            }
        }

        [Fact]
        public void ExportsWriteSheetAndReportInTheChosenLanguage()
        {
            using (Page cmd = new Page(9000))
            {
                // Each entry is a command, a language and a heading text the file must contain.
                foreach (string[] export in new[] { new[] { "EXPORTCSV", "Italiano", "Impianto\tData\tSistema\tPosizione" }, new[] { "EXPORTCSV", "English", "Plant\tDate\tSystem\tPosition" }, new[] { "EXPORTTXT", "Italiano", "Termoregolazione" }, new[] { "EXPORTTXT", "English", "Thermoregulation" } })
                {
                    string path = Path.Combine(folder, export[0] + export[1]);
                    Assert.Equal(string.Format("<root op='{0}' sk='COMMAND' status='OK'/>", export[0]), cmd.Ask(string.Format("<root op='{0}'><param name='pathName'>{1}</param><param name='content'>{2}</param><param name='language'>{3}</param></root>", export[0], path, Plants.Project, export[1])));
                    byte[] bytes = File.ReadAllBytes(path);
                    // FF FE is the UTF-16 little-endian byte order mark, so both exports write
                    // Unicode text.
                    Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
                    Assert.Contains(export[2], Encoding.Unicode.GetString(bytes));
                }
                // A PLANT_PROJECT with nothing but its name makes EXPORTTXT fail with a save
                // error.
                Assert.StartsWith("<root op='EXPORTTXT' sk='COMMAND' status='KO'>Errore nel salvataggio del file ", cmd.Ask(string.Format("<root op='EXPORTTXT'><param name='pathName'>{0}</param><param name='content'><PLANT_PROJECT PROJECT_NAME='P'/></param><param name='language'>English</param></root>", Path.Combine(folder, "nodate.txt"))));
            }
        }
    }
}
