/*
 * Checks the spreadsheet and report exports of ExportHelper and the plant queries of PlantXmlDoc
 * on small plants built from strings. Plants assembles ITEM elements into a PLANT_PROJECT and
 * loads it as an XmlDocument. The tests export to temporary files, read them back as UTF-16 and
 * compare rows or report fragments.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Brarito.VirtualConfigurator;
using Xunit;

namespace Tests
{
    public static class Plants
    {
        /// <summary>
        /// rest is raw XML placed inside the ITEM after SYSTEM_TYPE, so it must be well formed or
        /// Document's LoadXml throws. The default description is "D" plus the id.
        /// </summary>
        public static string Item(string id, string code, string aid, string user, string level, string system, string rest)
        {
            return string.Format("<ITEM><ID_ITEM>{0}</ID_ITEM><ITEM_CODE>{1}</ITEM_CODE><AID>{2}</AID><ITEM_DEFAULT_DESC>D{0}</ITEM_DEFAULT_DESC><ITEM_USER_DESC>{3}</ITEM_USER_DESC><BUS_LEVEL>{4}</BUS_LEVEL><SYSTEM_TYPE>{5}</SYSTEM_TYPE>{6}</ITEM>", id, code, aid, user, level, system, rest);
        }

        /// <summary>
        /// The exports take the plant name from PROJECT_NAME and the date from XML_DATA/DATE, as
        /// the Casa and 2026-12-14 columns show.
        /// </summary>
        public static string Plant(params string[] items)
        {
            return "<PLANT_PROJECT PROJECT_NAME='Casa'><XML_DATA><DATE>2026-12-14</DATE></XML_DATA><APARTMENT_PHY><COLLECTION_ITEMS>" + string.Concat(items) + "</COLLECTION_ITEMS></APARTMENT_PHY></PLANT_PROJECT>";
        }

        public static readonly string Project = Plant(
            Item("1", "F422", "11", "If1", "", "S_AUTOM", ""),
            Item("2", "F411", "", "Luce", "3", "S_AUTOM", "<BUS_USER_DESC>B</BUS_USER_DESC><CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>2</KEY_VALUE></CONF_OBJECT><CONF_OBJECT><KEY_CONF>PL</KEY_CONF><KEY_VALUE>5</KEY_VALUE></CONF_OBJECT>"),
            Item("3", "4563", "3", "Tasto", "3", "S_AUTOM", "<CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>2</KEY_VALUE></CONF_OBJECT>"),
            Item("4", "4692", "4", "Sonda", "3", "S_TEMP_CTRL", "<TYPE_OBJ>2</TYPE_OBJ><CONF_ITEM><ITEM_CONF>ZA</ITEM_CONF><ITEM_VALUE>3</ITEM_VALUE></CONF_ITEM><CONF_ITEM><ITEM_CONF>ZB</ITEM_CONF><ITEM_VALUE>1</ITEM_VALUE></CONF_ITEM>"),
            Item("5", "F454", "5", "Multi", "3", "S_AUTOM", "<TYPE_OBJ>2</TYPE_OBJ><DIAGNOSTIC><VIRTUAL_CONF>2</VIRTUAL_CONF></DIAGNOSTIC><OBJECT_REF_LIST><OBJECT><KO_DEFAULT_DESC>Luce</KO_DEFAULT_DESC><KO_USER_DESC>L1</KO_USER_DESC><CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>2</KEY_VALUE></CONF_OBJECT></OBJECT></OBJECT_REF_LIST>"));

        public static XmlDocument Document(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }
    }

    public class ExportRuleTests
    {
        private static string[] ExportCsv(string plant, string language)
        {
            // Create() must give an OK root with empty op and sk before the file is read back.
            string path = Path.GetTempFileName();
            Assert.Equal("<root op='' sk='' status='OK'/>", ExportHelper.ExportCSV(path, Plants.Document(plant), language).Create());
            return File.ReadAllLines(path, Encoding.Unicode);
        }

        [Fact]
        public void SheetRowsFollowTheSectionsAndLayouts()
        {
            string[] rows = ExportCsv(Plants.Project, "English");
            // Rows follow the sections Interfaces, Private Riser, Commands, Thermoregulation, not
            // ID_ITEM order. The F454 (id 5) precedes the F411 (id 2) in environment 2, and its
            // key object adds a KO1 row and then a row of empty fields.
            Assert.Equal(new[]
            {
                "Plant\tDate\tSystem\tPosition\tLevel\tAddress\tEnvironment/Zone\tDevice\tId\tDescription\tIdentifier\tBus",
                "\"Casa\"\t2026-12-14\t\"Automation\"\t\"Interfaces\"\t\t\t\tF422\t11\tD1\tIf1\t\t",
                "\"Casa\"\t2026-12-14\t\"Automation\"\t\"Private Riser\"\t\t\t\"2\"\tF454\t5\tD5\tMulti\t\tKO1:\tLuce\tL1",
                "\t\t\t\t\t\t\t\t\t\t\t\tKO1:\tA:2",
                "\t\t\t\t\t\t\t\t\t\t\t\t",
                "\"Casa\"\t2026-12-14\t\"Automation\"\t\"Private Riser\"\t\t\t\"2\"\tF411\tNot managed\tD2\tLuce\tB\tA=2\tPL=5",
                "\"Casa\"\t2026-12-14\t\"Automation\"\t\"Commands\"\t\t\t\t4563\t3\tD3\tTasto\t\tA=2",
                "\"Casa\"\t2026-12-14\t\"Thermoregulation\"\t\"\"\t\t\t\"30-39\"\t4692\t4\tD4\tSonda\t\tZA=3\tZB=1",
            }, rows);
        }

        [Fact]
        public void EnvironmentsComeInTextOrderAndTheLocalBusByLine()
        {
            // The A value sets the environment column: items 1 and 2 get "2" and "10".
            string actuator = "<CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>{0}</KEY_VALUE></CONF_OBJECT>";
            string plant = Plants.Plant(
                Plants.Item("1", "F411", "1", "Two", "3", "S_AUTOM", string.Format(actuator, "2")),
                Plants.Item("2", "F411", "2", "Ten", "3", "S_AUTOM", string.Format(actuator, "10")),
                Plants.Item("3", "F411", "3", "Line", "4", "S_AUTOM", "<INTERFACE_ADDRESS>7</INTERFACE_ADDRESS><CONF_ITEM><ITEM_CONF>A</ITEM_CONF><ITEM_VALUE>4</ITEM_VALUE></CONF_ITEM><TYPE_OBJ>2</TYPE_OBJ>"),
                Plants.Item("4", "F454", "4", "Multi", "4", "S_AUTOM", "<INTERFACE_ADDRESS>8</INTERFACE_ADDRESS><TYPE_OBJ>2</TYPE_OBJ><DIAGNOSTIC><VIRTUAL_CONF>2</VIRTUAL_CONF></DIAGNOSTIC><OBJECT_REF_LIST><OBJECT><KO_DEFAULT_DESC>Luce</KO_DEFAULT_DESC><KO_USER_DESC>L1</KO_USER_DESC>" + string.Format(actuator, "4") + "</OBJECT></OBJECT_REF_LIST>"),
                Plants.Item("5", "F411", "5", "Plain", "4", "S_AUTOM", "<INTERFACE_ADDRESS>7</INTERFACE_ADDRESS>" + string.Format(actuator, "6")));
            string[] rows = ExportCsv(plant, "Italiano");
            // Fields 3, 4, 5, 6 and 8 are Position, Level, Address, Environment/Zone and Id. "10"
            // precedes "2" because environments compare as text. The level 4 items form the local
            // bus ordered by INTERFACE_ADDRESS, 7 before 8, then by environment, giving ids 3, 5,
            // 4. The two last rows are the F454's key-object and blank rows.
            Assert.Equal(new[] { "\"Montante Privato\"|||\"10\"|2", "\"Montante Privato\"|||\"2\"|1", "\"Bus Locale\"|4|\"7\"|\"4\"|3", "\"Bus Locale\"|4|\"7\"|\"6\"|5", "\"Bus Locale\"|4|\"8\"|\"4\"|4", "||||", "||||" },
                rows.Skip(1).Select(row => row.Split('\t')).Select(fields => string.Join("|", fields[3], fields[4], fields[5], fields[6], fields[8])));

            // The thermoregulation part has no local bus line of its own.
            string path = Path.GetTempFileName();
            ExportHelper.ExportTXT(path, Plants.Document(plant), "Italiano");
            // Ids 3 and 5 share level 4, address 7, yet the report must head that line exactly
            // once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(path, Encoding.Unicode), "Bus Locale: Livello 4, Indirizzo 7"));
        }

        [Fact]
        public void ReportHeadsEachEnvironmentAndZone()
        {
            string path = Path.GetTempFileName();
            Assert.Equal(Message.msgStatus.OK, ExportHelper.ExportTXT(path, Plants.Document(Plants.Project), "Italiano").Status);
            // Line endings are normalized so fragments match with their tabs: headings sit one tab
            // in, devices two, and the F454's key-object lines four and six.
            string report = File.ReadAllText(path, Encoding.Unicode).Replace("\r\n", "\n");
            Assert.Contains("\tInterfaccia 1\n\t\tF422, 11, D1, If1, \n", report);
            Assert.Contains("\tAmbiente 2\n\t\tF454, ID: 5, D5, Multi, \n\t\t\t\tKO1:\tLuce\tL1\n\t\t\t\t\t\tA: 2\n", report);
            // An empty AID reads "Non gestito" in the id place, and the item's keys follow on
            // their own line as comma-joined "key: value" pairs.
            Assert.Contains("\t\tF411, Non gestito, D2, Luce, B\n\t\tA: 2, PL: 5\n", report);
            Assert.Contains("Comandi\n\tDispositivo 3\n", report);
            Assert.Contains("\tZona 30-39\n\t\t4692, 4, D4, Sonda, \n", report);
        }

        [Fact]
        public void PlantSelectionsSortByBusDescriptionAndKeepMultiWayCommandsOfTypeOne()
        {
            // Items 1, 3 and 4 carry BUS_USER_DESC. Items 5 and 6 have VIRTUAL_CONF 2, only item 6
            // with TYPE_OBJ 1, and item 7 is thermoregulation.
            PlantXmlDoc plant = new PlantXmlDoc(Plants.Document(Plants.Plant(
                Plants.Item("1", "4563", "1", "b", "3", "S_AUTOM", "<BUS_USER_DESC>b</BUS_USER_DESC>"),
                Plants.Item("2", "4563", "2", "none", "3", "S_AUTOM", ""),
                Plants.Item("3", "4563", "3", "a", "3", "S_AUTOM", "<BUS_USER_DESC>a</BUS_USER_DESC>"),
                Plants.Item("4", "4563", "4", "b again", "3", "S_AUTOM", "<BUS_USER_DESC>b</BUS_USER_DESC>"),
                Plants.Item("5", "4563", "5", "multi", "3", "S_AUTOM", "<DIAGNOSTIC><VIRTUAL_CONF>2</VIRTUAL_CONF></DIAGNOSTIC>"),
                Plants.Item("6", "F411", "6", "multi type 1", "3", "S_AUTOM", "<TYPE_OBJ>1</TYPE_OBJ><DIAGNOSTIC><VIRTUAL_CONF>2</VIRTUAL_CONF></DIAGNOSTIC>"),
                Plants.Item("7", "4563", "7", "thermo", "3", "S_TEMP_CTRL", ""))));
            // Items without a bus description come first, then the rest by BUS_USER_DESC, with the
            // equal "b" of ids 1 and 4 kept in document order. Item 5 is left out, and item 7
            // appears only under Thermo.
            Assert.Equal(new[] { "none", "multi type 1", "a", "b", "b again" }, plant.SelectCommands(BTSystem.Automation).Cast<XmlNode>().Select(item => item.SelectSingleNode("ITEM_USER_DESC").InnerText));
            Assert.Equal(new[] { "thermo" }, plant.SelectCommands(BTSystem.Thermo).Cast<XmlNode>().Select(item => item.SelectSingleNode("ITEM_USER_DESC").InnerText));
            Assert.Equal("Casa", plant.SelectProjectName());
            Assert.Equal("2026-12-14", plant.SelectProjectDate());
        }
    }
}
