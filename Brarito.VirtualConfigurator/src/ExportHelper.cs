/*
 * Writes a plant project held in an XmlDocument to a file, either as a tab-separated table
 * (ExportCSV) or as indented readable text (ExportTXT), with every label looked up in a resource
 * table for the requested language. Both exporters wrap the document in a PlantXmlDoc, switch the
 * thread's UI language, and walk the same order of sections: automation first, then
 * thermoregulation. Each system is written as its interfaces, its MontantePrivato environments,
 * its BusLocale lines with their environments, and its commands. Each item node is written by one
 * of four private emitters, chosen by the output format and by whether the item's
 * DIAGNOSTIC/VIRTUAL_CONF text equals "2". Any failure is caught, logged and returned as a KO
 * Message, and the saved UI culture is put back before returning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Xml;
using Brarito;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// All members are static. The two public Export methods are the entry points, and each emit
    /// method only writes one item node to the writer it is handed.
    /// </summary>
    internal class ExportHelper
    {
        /// <summary>
        /// Labels come from the embedded resource set named
        /// Brarito.VirtualConfigurator.Resources.Export. GetString without a culture argument uses
        /// the current thread's UI culture, which is why both exporters switch language before
        /// reading any label.
        /// </summary>
        private static ResourceManager resourceManager = new ResourceManager("Brarito.VirtualConfigurator.Resources.Export", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Writes one item as a single tab-separated row: the caller's header (the location
        /// columns, already ending in a tab), then ITEM_CODE, AID, ITEM_DEFAULT_DESC,
        /// ITEM_USER_DESC and BUS_USER_DESC, then each configuration pair as key=value. ITEM_CODE
        /// and both descriptions are read without a null check, so a missing one throws and the
        /// caller's catch ends the whole export.
        /// </summary>
        private static void emitItemNodeCSV(TextWriter tw, XmlNode item, string header)
        {
            // A missing or whitespace-only AID is written as the NonGestito label, and a missing
            // or blank BUS_USER_DESC becomes an empty field. The format ends with a tab, so the
            // first configuration pair lands in the column right after the bus field.
            tw.Write("{0}{1}\t{2}\t{3}\t{4}\t{5}\t", header, item.SelectSingleNode("ITEM_CODE").InnerText, (item.SelectSingleNode("AID") == null || item.SelectSingleNode("AID").InnerText.Trim() == string.Empty) ? resourceManager.GetString("NonGestito") : item.SelectSingleNode("AID").InnerText, item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText, item.SelectSingleNode("ITEM_USER_DESC").InnerText, (item.SelectSingleNode("BUS_USER_DESC") == null || item.SelectSingleNode("BUS_USER_DESC").InnerText.Trim() == string.Empty) ? string.Empty : item.SelectSingleNode("BUS_USER_DESC").InnerText);
            // The XPath union selects both CONF_OBJECT and CONF_ITEM children in document order,
            // so either child shape is written by the same loop.
            XmlNodeList confs = item.SelectNodes("CONF_OBJECT|CONF_ITEM");
            for (int i = 0; i < confs.Count; i++)
            {
                XmlNode conf = confs[i];
                // The name is the first KEY_CONF or ITEM_CONF child and the value is the first
                // KEY_VALUE or ITEM_VALUE child, which matches both kinds of node selected above.
                tw.Write("{0}={1}", conf.SelectSingleNode("KEY_CONF|ITEM_CONF").InnerText, conf.SelectSingleNode("KEY_VALUE|ITEM_VALUE").InnerText);
                // The separator goes only between pairs: with pairs A=1 and B=2 the tail is
                // "A=1<tab>B=2" with no trailing tab. With no pairs, the row ends at the tab left
                // by the header format.
                if (i < confs.Count - 1)
                {
                    tw.Write("\t");
                }
            }
            tw.WriteLine();
        }
        /// <summary>
        /// Variant for items whose VIRTUAL_CONF is "2". It writes the same five item fields,
        /// followed by the objects under OBJECT_REF_LIST, each spread over several physical lines
        /// instead of key=value pairs on one row.
        /// </summary>
        private static void emitItemNodeCSVV2(TextWriter tw, XmlNode item, string header)
        {
            tw.Write("{0}{1}\t{2}\t{3}\t{4}\t{5}\t", header, item.SelectSingleNode("ITEM_CODE").InnerText, (item.SelectSingleNode("AID") == null || item.SelectSingleNode("AID").InnerText.Trim() == string.Empty) ?
                resourceManager.GetString("NonGestito") : item.SelectSingleNode("AID").InnerText, item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText, item.SelectSingleNode("ITEM_USER_DESC").InnerText,
                (item.SelectSingleNode("BUS_USER_DESC") == null || item.SelectSingleNode("BUS_USER_DESC").InnerText.Trim() == string.Empty) ? string.Empty : item.SelectSingleNode("BUS_USER_DESC").InnerText);
            XmlNodeList oREL = item.SelectNodes("OBJECT_REF_LIST/OBJECT");
            for (int i = 0; i < oREL.Count; i++)
            {
                XmlNode oRE = oREL[i];
                // The first KO line completes the item's row, because the header Write left no
                // line break. It carries the 1-based object number and the object's two
                // descriptions. From the second object on, the line starts after the twelve tabs
                // written at the end of the previous iteration.
                tw.WriteLine("KO{0}:\t{1}\t{2}", (i + 1), oRE.SelectSingleNode("KO_DEFAULT_DESC").InnerText, oRE.SelectSingleNode("KO_USER_DESC").InnerText);
                XmlNodeList confs = oRE.SelectNodes("CONF_OBJECT");
                for (int j = 0; j < confs.Count; j++)
                {
                    XmlNode conf = confs[j];
                    // Each configuration of the object gets its own line with twelve leading tabs.
                    // The row prefix fills seven columns and the five item fields fill five more,
                    // so the KO label lands in column 13, where the first KO line started. The
                    // pair is written as key:value, not key=value as in emitItemNodeCSV.
                    tw.WriteLine("\t\t\t\t\t\t\t\t\t\t\t\tKO{0}:\t{1}:{2}", (i + 1), conf.SelectSingleNode("KEY_CONF").InnerText, conf.SelectSingleNode("KEY_VALUE").InnerText);
                }
                // No line break follows, so the next object's KO line starts in that same column.
                // After the last object these tabs are ended by the WriteLine below, which leaves
                // a line holding only tabs.
                tw.Write("\t\t\t\t\t\t\t\t\t\t\t\t");
            }
            // With no objects, the row ends right after the tab that follows the bus field.
            tw.WriteLine();
        }
        /// <summary>
        /// Text-layout counterpart of emitItemNodeCSV. It writes one line with the five item fields
        /// separated by ", ", one line with the configuration pairs as "key: value" separated by ",
        /// ", and then a blank line. Both lines start with the caller's indent.
        /// </summary>
        private static void emitItemNodeTXT(TextWriter tw, XmlNode item, string indent)
        {
            tw.WriteLine("{0}{1}, {2}, {3}, {4}, {5}", indent, item.SelectSingleNode("ITEM_CODE").InnerText, (item.SelectSingleNode("AID") == null || item.SelectSingleNode("AID").InnerText.Trim() == string.Empty) ? resourceManager.GetString("NonGestito") : item.SelectSingleNode("AID").InnerText, item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText, item.SelectSingleNode("ITEM_USER_DESC").InnerText, (item.SelectSingleNode("BUS_USER_DESC") == null || item.SelectSingleNode("BUS_USER_DESC").InnerText.Trim() == string.Empty) ? string.Empty : item.SelectSingleNode("BUS_USER_DESC").InnerText);
            // The indent is written before the loop so that the pairs line lines up with the
            // fields line. With no pairs, that line holds only the indent.
            tw.Write(indent);
            XmlNodeList confs = item.SelectNodes("CONF_OBJECT|CONF_ITEM");
            for (int i = 0; i < confs.Count; i++)
            {
                XmlNode conf = confs[i];
                tw.Write("{0}: {1}", conf.SelectSingleNode("KEY_CONF|ITEM_CONF").InnerText, conf.SelectSingleNode("KEY_VALUE|ITEM_VALUE").InnerText);
                if (i < confs.Count - 1)
                {
                    tw.Write(", ");
                }
            }
            // Ends the pairs line; the second WriteLine leaves a blank line between items.
            tw.WriteLine();
            tw.WriteLine();
        }
        /// <summary>
        /// Text-layout counterpart of emitItemNodeCSVV2, used for items whose VIRTUAL_CONF is "2".
        /// Unlike the other three emitters, it puts "ID: " in front of an AID that is present.
        /// </summary>
        private static void emitItemNodeTXTV2(TextWriter tw, XmlNode item, string indent)
        {
            tw.WriteLine("{0}{1}, {2}, {3}, {4}, {5}", indent, item.SelectSingleNode("ITEM_CODE").InnerText, (item.SelectSingleNode("AID") == null || item.SelectSingleNode("AID").InnerText.Trim() == string.Empty) ? resourceManager.GetString("NonGestito") : "ID: " + item.SelectSingleNode("AID").InnerText, item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText, item.SelectSingleNode("ITEM_USER_DESC").InnerText, (item.SelectSingleNode("BUS_USER_DESC") == null || item.SelectSingleNode("BUS_USER_DESC").InnerText.Trim() == string.Empty) ? string.Empty : item.SelectSingleNode("BUS_USER_DESC").InnerText);
            // This indent stays pending on the current line. The first KO line is written after
            // it, and that line also starts with its own indent from the format string; the Write
            // at the end of each iteration sets up the next object the same way.
            tw.Write(indent);
            XmlNodeList oREL = item.SelectNodes("OBJECT_REF_LIST/OBJECT");
            for (int i = 0; i < oREL.Count; i++)
            {
                XmlNode oRE = oREL[i];
                // Objects are numbered from 1 in document order; for example, the third OBJECT is
                // labelled KO3.
                tw.WriteLine("{0}KO{1}:\t{2}\t{3}", indent, (i + 1), oRE.SelectSingleNode("KO_DEFAULT_DESC").InnerText, oRE.SelectSingleNode("KO_USER_DESC").InnerText);
                XmlNodeList confs = oRE.SelectNodes("CONF_OBJECT");
                for (int j = 0; j < confs.Count; j++)
                {
                    XmlNode conf = confs[j];
                    // Each configuration goes on its own line as "key: value", indented four tabs
                    // beyond the item indent.
                    tw.WriteLine("{0}\t\t\t\t{1}: {2}", indent, conf.SelectSingleNode("KEY_CONF").InnerText, conf.SelectSingleNode("KEY_VALUE").InnerText);
                }
                tw.Write(indent);
            }
            // After the last object, the pending indent is closed by this WriteLine, and the
            // second one leaves a blank line before the next item.
            tw.WriteLine();
            tw.WriteLine();
        }
        /// <summary>
        /// Writes the whole plant to fileName as a tab-separated UTF-16 table with one header row
        /// and one row per exported item. Each section builds columns 1 to 7 as a header string
        /// passed to the emitters, and the emitters fill the item columns after them. The Message
        /// is OK only if every section was written; any exception is caught, logged and reported in
        /// Body with status KO.
        /// </summary>
        public static Message ExportCSV(string fileName, XmlDocument doc, string language)
        {
            // Starts as KO and is switched to OK only as the last step inside the writer block, so
            // an exception thrown during the sections leaves it KO.
            Message res = new Message(Message.msgStatus.KO);

            // Holds the environment ids for the current section. SortedList keeps them unique and
            // in string order, so ids "10" and "2" are written as 10 before 2.
            SortedList<string, string> environments = new SortedList<string, string>();
            // Holds the local bus interface addresses, also unique and in string order. Each
            // address produces one group of rows.
            SortedList<string, string> lbinterfaces = new SortedList<string, string>();

            // setta la lingua corrente nella lingua selezionata
            // il metodo restituisce la lingua precedentemente impostata
            CultureInfo previousCi = Utilities.SelectThreadLanguage(language);

            // All section queries go through this wrapper, except one direct XPath in the
            // thermoregulation local bus loop.
            PlantXmlDoc plantDoc = new PlantXmlDoc(doc);
            // Value of the system column for every automation row. It is replaced by the
            // Termoregolazione label before the thermoregulation sections.
            string sistema = resourceManager.GetString("Automazione");

            try
            {
                // Intestazione comune per tutti i dati
                string projectName = plantDoc.SelectProjectName();
                string projectDate = plantDoc.SelectProjectDate();

                // With append set to false, any existing file is overwritten. Encoding.Unicode
                // writes UTF-16 little-endian with a byte-order mark. The using block closes the
                // file both on success and when an exception passes on to the catch below.
                using (TextWriter tw = new StreamWriter(fileName, false, Encoding.Unicode))
                {
                    // Value of the position column. It is reassigned at the start of each section,
                    // before any row uses it.
                    string posizione = resourceManager.GetString("Automazione");

                    // Scrivo l'intestazione con i valori statici
                    tw.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}/{7}\t{8}\t{9}\t{10}\t{11}\t{12}", 
                        resourceManager.GetString("Impianto"), 
                        resourceManager.GetString("Data"),
                        resourceManager.GetString("Sistema"), 
                        resourceManager.GetString("Posizione"),
                        resourceManager.GetString("Livello"), 
                        resourceManager.GetString("Indirizzo"), 
                        resourceManager.GetString("Ambiente"), 
                        resourceManager.GetString("Zona"),
                        resourceManager.GetString("Dispositivo"), 
                        resourceManager.GetString("Id"), 
                        resourceManager.GetString("Descrizione"), 
                        resourceManager.GetString("Identificativo"), 
                        resourceManager.GetString("Bus"));

                    // Interfacce 
                    XmlNodeList nodecoll = plantDoc.SelectInterfaces(BTSystem.Automation);

                    // The Interfacce label is set only when at least one interface exists.
                    // Interface rows leave the level, address and environment columns empty.
                    if (nodecoll.Count > 0)
                    {
                        posizione = resourceManager.GetString("Interfacce");

                        foreach (XmlNode node in nodecoll)
                        {
                            // With project name P, date D, system S and position X, the header is
                            // "P"<tab>D<tab>"S"<tab>"X" followed by four tabs, so ITEM_CODE falls
                            // in the eighth column, under the Dispositivo heading. The date is the
                            // only value not enclosed in quotes.
                            emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t\t", '"', projectName, projectDate, sistema, posizione));
                        }
                    }

                    // Montante Privato
                    posizione = resourceManager.GetString("MontantePrivato");

                    // trova gli ambienti che hanno comandi o attuatori collegati su tutti i bus
                    foreach (XmlNode node in plantDoc.SelectItemsEnvironments(BTSystem.Automation))
                    {
                        // Several items can return the same environment. The ContainsKey check
                        // keeps a single entry, since Add on an existing key throws.
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }

                    // Environments reached through multi-way items are merged into the same set,
                    // so an environment returned by both queries is exported once.
                    foreach (XmlNode node in plantDoc.SelectMultyWayItemsEnvironments(BTSystem.Automation))
                    {
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // comandi senza ambiente
                    nodecoll = plantDoc.SelectEnvironmentZeroItems(BTSystem.Automation); 
                    // Items with no environment are grouped under the pseudo-environment "0". A
                    // null result from the query is treated the same as an empty one.
                    if (nodecoll != null && nodecoll.Count > 0)
                    {
                        environments.Add("0", "0");
                    }

                    // e, per ognuno di quegli ambienti con attuatori, di scriverne gli attuatori
                    foreach (KeyValuePair<string, string> env in environments)
                    {
                        // Each actuator in the environment becomes one row. The environment value
                        // goes into the query untrimmed but is trimmed in the row.
                        foreach (XmlNode node in plantDoc.SelectEnvironmentActuators(BTSystem.Automation, env.Value))
                        {
                            XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                            // Only a VIRTUAL_CONF text of exactly "2" selects the object-list
                            // layout. A missing node or any other value uses the
                            // configuration-pairs layout.
                            if (vc != null && vc.InnerText == "2")
                            {
                                // In the MontantePrivato header, the level and address columns
                                // stay empty and the quoted, trimmed environment id fills the
                                // seventh column.
                                emitItemNodeCSVV2(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t{0}{5}{0}\t", '\"', projectName, projectDate, sistema, posizione, env.Value.Trim()));
                            }
                            else
                            {
                                emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t{0}{5}{0}\t", '\"', projectName, projectDate, sistema, posizione, env.Value.Trim()));
                            }
                        }
                    }

                    // Montante Locale
                    posizione = resourceManager.GetString("BusLocale");

                    // trova le linee bus che hanno attuatori
                    foreach (XmlNode node in plantDoc.SelectLocalBusInterfaces(BTSystem.Automation))
                    {
                        // Interface addresses can repeat across items, so each one is added only
                        // once.
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // Interfaces reached through multi-way items are added as well, so such a line
                    // is exported even if the first query did not return it.
                    foreach (XmlNode node in plantDoc.SelectLocalBusMultiWayItemsInterfaces(BTSystem.Automation))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }

                    // per ogni linea bus con attuatori
                    foreach (KeyValuePair<string, string> kv in lbinterfaces)
                    {
                        // trova gli ambienti che hanno attuatori su quella linea bus e...
                        environments.Clear();

                        // The environments set is cleared just above for each interface.
                        // Environments of one line therefore never carry into the next, and the
                        // earlier MontantePrivato set is dropped.
                        foreach (XmlNode node in plantDoc.SelectLocalBusEnvironmentsByInterface(BTSystem.Automation, kv.Value.Trim()))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // attuatori senza ambiente
                        nodecoll = plantDoc.SelectLocalBusEnvironmentZeroItems(BTSystem.Automation);
                        // Items with no environment are grouped under "0" for this line too,
                        // whenever the query returns any.
                        if (nodecoll != null && nodecoll.Count > 0)
                        {
                            environments.Add("0", "0");
                        }
                        foreach (XmlNode node in plantDoc.SelectLocalBusMultyWayItemsEnvironments(BTSystem.Automation))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // ...per ogni ambiente presente su quella linea bus cerca gli attuatori
                        foreach (KeyValuePair<string, string> env in environments)
                        {
                            // Both the interface address and the environment id are trimmed before
                            // this query.
                            foreach (XmlNode node in plantDoc.SelectLocalBusEnvironmentActuators(BTSystem.Automation, kv.Value.Trim(), env.Value.Trim()))
                            {
                                XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                                if (vc != null && vc.InnerText == "2")
                                {
                                    // In the local bus header, the level column holds the literal
                                    // 4, the address column holds the quoted interface address,
                                    // and the environment column holds the quoted environment id.
                                    // For example, interface 12 and environment 3 give
                                    // 4<tab>"12"<tab>"3"<tab> ahead of the item fields.
                                    emitItemNodeCSVV2(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t4\t{0}{5}{0}\t{0}{6}{0}\t", '"', projectName, projectDate, sistema, posizione, kv.Value.Trim(), env.Value.Trim()));
                                }
                                else
                                {
                                    emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t4\t{0}{5}{0}\t{0}{6}{0}\t", '"', projectName, projectDate, sistema, posizione, kv.Value.Trim(), env.Value.Trim()));
                                }
                            }
                        }
                    }

                    // Comandi
                    nodecoll = plantDoc.SelectCommands(BTSystem.Automation);
                    // Command rows leave the level, address and environment columns empty. The
                    // Comandi label is set only if commands exist.
                    if (nodecoll.Count > 0)
                    {
                        posizione = resourceManager.GetString("Comandi");

                        foreach (XmlNode node in nodecoll)
                        {
                            XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                            if (vc != null && vc.InnerText == "2")
                            {
                                emitItemNodeCSVV2(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t\t", '"', projectName, projectDate, sistema, posizione));
                            }
                            else
                            {
                                emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t\t", '"', projectName, projectDate, sistema, posizione));
                            }
                        }
                    }
                    // scrivo la parte termoregolazione
                    environments = new SortedList<string, string>();

                    // From here on, the system and position columns both hold the Termoregolazione
                    // label. The environments set was just replaced by a new, empty one, so no
                    // automation environment is carried into this section.
                    sistema = posizione = resourceManager.GetString("Termoregolazione");

                    nodecoll = plantDoc.SelectInterfaces(BTSystem.Thermo);
                    if (nodecoll.Count > 0)
                    {
                        posizione = resourceManager.GetString("Interfacce");

                        foreach (XmlNode node in nodecoll)
                        {
                            // Thermoregulation rows always use the pairs layout; no
                            // thermoregulation section checks VIRTUAL_CONF.
                            emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t\t", '\"', projectName, projectDate, sistema, posizione));
                        }
                    }
                    // Thermoregulation MontantePrivato rows have an empty position column, unlike
                    // the automation ones, which carry the MontantePrivato label.
                    posizione = string.Empty;
                    // Montante Privato
                    // trova gli ambienti che hanno comandi o attuatori collegati su tutti i bus
                    foreach (XmlNode node in plantDoc.SelectItemsEnvironments(BTSystem.Thermo))
                    {
                        // For thermoregulation, the key is the ITEM_VALUE of the node's CONF_ITEM
                        // whose ITEM_CONF is ZA, not the node's text. If a node has no such child,
                        // SelectSingleNode returns null, reading InnerText throws, and the export
                        // ends as KO.
                        string id = node.SelectSingleNode("CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE").InnerText;
                        if (!environments.ContainsKey(id))
                        {
                            environments.Add(id, id);
                        }
                    }

                    // Multi-way results are still keyed by their own text, as in automation.
                    foreach (XmlNode node in plantDoc.SelectMultyWayItemsEnvironments(BTSystem.Thermo))
                    {
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // comandi senza ambiente
                    nodecoll = plantDoc.SelectEnvironmentZeroItems(BTSystem.Thermo);
                    if (nodecoll != null && nodecoll.Count > 0)
                    {
                        environments.Add("0", "0");
                    }

                    // e, per ognuno di quegli ambienti con attuatori, di scriverne gli attuatori
                    foreach (KeyValuePair<string, string> env in environments)
                    {
                        foreach (XmlNode node in plantDoc.SelectEnvironmentActuators(BTSystem.Thermo, env.Value.Trim()))
                        {
                            // The seventh column shows the zone as a range built from its id. Zone
                            // 3 gives "30-39", and the "0" group gives "00-09".
                            emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t{0}{5}{0}\t", '"', projectName, projectDate, sistema, posizione, string.Format("{0}0-{0}9", env.Value.Trim())));
                        }
                    }

                    // Montante Locale
                    posizione = resourceManager.GetString("BusLocale");

                    // trova le linee bus che hanno attuatori
                    // The automation lines found above are not carried over.
                    lbinterfaces.Clear();
                    // Only thermoregulation interfaces are collected here, each address once.
                    foreach (XmlNode node in plantDoc.SelectLocalBusInterfaces(BTSystem.Thermo))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    foreach (XmlNode node in plantDoc.SelectLocalBusMultiWayItemsInterfaces(BTSystem.Thermo))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }

                    // per ogni linea bus con attuatori
                    foreach (KeyValuePair<string, string> kv in lbinterfaces)
                    {
                        // trova gli ambienti che hanno attuatori su quella linea bus e...
                        environments.Clear();

                        // The same ZA lookup as in the MontantePrivato section, applied to the
                        // environments of this line.
                        foreach (XmlNode node in plantDoc.SelectLocalBusEnvironmentsByInterface(BTSystem.Thermo, kv.Value.Trim()))
                        {
                            string id = node.SelectSingleNode("CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE").InnerText;
                            if (!environments.ContainsKey(id))
                            {
                                environments.Add(id, id);
                            }
                        }
                        // attuatori senza ambiente
                        nodecoll = plantDoc.SelectLocalBusEnvironmentZeroItems(BTSystem.Thermo);
                        if (nodecoll != null && nodecoll.Count > 0)
                        {
                            environments.Add("0", "0");
                        }
                        foreach (XmlNode node in plantDoc.SelectLocalBusMultyWayItemsEnvironments(BTSystem.Thermo))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // ...per ogni ambiente presente su quella linea bus cerca gli attuatori
                        foreach (KeyValuePair<string, string> env in environments)
                        {
                            // On a thermoregulation local bus line, the "0" group is not fetched
                            // through plantDoc. A direct XPath on the raw document selects items
                            // with BUS_LEVEL 4, SYSTEM_TYPE S_TEMP_CTRL, the current trimmed
                            // INTERFACE_ADDRESS and TYPE_OBJ 0.
                            if (env.Value == "0")
                            {
                                nodecoll = doc.SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='S_TEMP_CTRL'][INTERFACE_ADDRESS='{0}'][TYPE_OBJ='0']", kv.Value.Trim()));
                            }
                            else
                            {
                                nodecoll = plantDoc.SelectLocalBusEnvironmentActuators(BTSystem.Thermo, kv.Value.Trim(), env.Value.Trim());
                            }

                            foreach (XmlNode node in nodecoll)
                            {
                                // Uses the same local bus header as automation, with the zone
                                // shown as a range. For example, interface 12 and zone 3 give
                                // 4<tab>"12"<tab>"30-39"<tab>.
                                emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t4\t{0}{5}{0}\t{0}{6}{0}\t", '"', projectName, projectDate, sistema, posizione, kv.Value.Trim(), string.Format("{0}0-{0}9", env.Value.Trim())));
                            }
                        }
                    }

                    // Comandi
                    nodecoll = plantDoc.SelectCommands(BTSystem.Thermo);
                    if (nodecoll.Count > 0)
                    {
                        posizione = resourceManager.GetString("Comandi");

                        foreach (XmlNode node in nodecoll)
                        {
                            emitItemNodeCSV(tw, node, string.Format("{0}{1}{0}\t{2}\t{0}{3}{0}\t{0}{4}{0}\t\t\t\t", '\"', projectName, projectDate, sistema, posizione));
                        }
                    }

                    // Set inside the using block after the last row; the file is flushed and
                    // closed when the block ends.
                    res.Status = Message.msgStatus.OK;

                }

            }
            catch (Exception ex)
            {
                // Body carries the file name and the exception message. The Message's Create()
                // output is logged under this method's qualified name.
                res.Body = string.Format("Errore nel salvataggio del file {0}: {1}", fileName, ex.Message);
                Utility.Log("Brarito.VirtualConfigurator.ExportHelper.ExportCSV", string.Format("{0}", res.Create()));
            }

            // ripristina la lingua corrente
            Thread.CurrentThread.CurrentUICulture = previousCi;

            // By this point the saved UI culture has been restored on both paths, because the
            // catch does not rethrow. The caller gets either OK, or KO with Body set.
            return res;
        }

        /// <summary>
        /// Writes the same sections as ExportCSV as indented, readable UTF-16 text. The file holds
        /// the project name and date, then an Automazione block and a Termoregolazione block, each
        /// with interfaces, environments, local bus lines and commands. Environment and interface
        /// sets are gathered the same way as in ExportCSV. The result is OK only if the whole file
        /// was written; otherwise the error is logged and returned as KO.
        /// </summary>
        public static Message ExportTXT(string fileName, XmlDocument doc, string language)
        {
            Message res = new Message(Message.msgStatus.KO);

            // Interface counter shared by both systems and never reset. With two automation
            // interfaces, the first thermoregulation interface is numbered 3.
            int count = 1;
            SortedList<string, string> environments = new SortedList<string, string>();
            SortedList<string, string> lbinterfaces = new SortedList<string, string>();

            PlantXmlDoc plantDoc = new PlantXmlDoc(doc);

            // setta la lingua corrente nella lingua selezionata
            // il metodo restituisce la lingua precedentemente impostata
            CultureInfo previousCi = Utilities.SelectThreadLanguage(language);

            try
            {
                // The file is overwritten and written as UTF-16 with a byte-order mark, then
                // closed by the using block on success and on error.
                using (TextWriter tw = new StreamWriter(fileName, false, Encoding.Unicode))
                {
                    // The file opens with the project name and date on their own lines, followed
                    // by blank lines and the Automazione title.
                    tw.WriteLine(plantDoc.SelectProjectName());
                    tw.WriteLine(plantDoc.SelectProjectDate());
                    tw.WriteLine();
                    tw.WriteLine();
                    tw.WriteLine(resourceManager.GetString("Automazione"));
                    tw.WriteLine();
                    tw.WriteLine();

                    // Interfacce 
                    XmlNodeList nodecoll = plantDoc.SelectInterfaces(BTSystem.Automation);

                    if (nodecoll.Count > 0)
                    {
                        tw.WriteLine(resourceManager.GetString("Interfacce"));
                        tw.WriteLine();
                        foreach (XmlNode node in nodecoll)
                        {
                            // Each interface gets a numbered heading line, and its fields are
                            // written two tabs deep under it.
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Interfaccia"), count++);
                            emitItemNodeTXT(tw, node, "\t\t");
                        }
                    }
                    // Montante Privato
                    tw.WriteLine();
                    tw.WriteLine(resourceManager.GetString("MontantePrivato"));
                    tw.WriteLine();
                    tw.WriteLine();

                    // trova gli ambienti che hanno comandi o attuatori collegati su tutti i bus
                    foreach (XmlNode node in plantDoc.SelectItemsEnvironments(BTSystem.Automation))
                    {
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }

                    foreach (XmlNode node in plantDoc.SelectMultyWayItemsEnvironments(BTSystem.Automation))
                    {
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // comandi senza ambiente
                    nodecoll = plantDoc.SelectEnvironmentZeroItems(BTSystem.Automation);
                    if (nodecoll != null && nodecoll.Count > 0)
                    {
                        environments.Add("0", "0");
                    }

                    // e, per ognuno di quegli ambienti con comandi o attuatori, di scriverne gli attuatori
                    foreach (KeyValuePair<string, string> env in environments)
                    {
                        nodecoll = plantDoc.SelectEnvironmentActuators(BTSystem.Automation, env.Value);
                        // An environment heading is written only when the query returns actuators,
                        // so an environment in the set with no actuators leaves nothing in the
                        // file.
                        if (nodecoll.Count > 0)
                        {
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Ambiente"), env.Value.Trim());
                            foreach (XmlNode node in nodecoll)
                            {
                                XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                                if (vc != null && vc.InnerText == "2")
                                {
                                    emitItemNodeTXTV2(tw, node, "\t\t");
                                }
                                else
                                {
                                    emitItemNodeTXT(tw, node, "\t\t");
                                }
                                // Adds one more blank line after each item, on top of the blank
                                // line the emitters already end with.
                                tw.WriteLine();
                            }
                        }
                    }

                    // Montante Locale
                    // trova le linee bus che hanno attuatori
                    foreach (XmlNode node in plantDoc.SelectLocalBusInterfaces(BTSystem.Automation))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    foreach (XmlNode node in plantDoc.SelectLocalBusMultiWayItemsInterfaces(BTSystem.Automation))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // These two blank lines are written even when no local bus line follows.
                    tw.WriteLine();
                    tw.WriteLine();

                    // per ogni linea bus con attuatori
                    foreach (KeyValuePair<string, string> kv in lbinterfaces)
                    {
                        // One heading per local bus line, showing the fixed level 4 and the
                        // trimmed interface address, the same values that fill the level and
                        // address columns in the CSV.
                        tw.WriteLine("{0}: {1} 4, {2} {3}", 
                            resourceManager.GetString("BusLocale"), resourceManager.GetString("Livello"), 
                            resourceManager.GetString("Indirizzo"), kv.Value.Trim());
                        tw.WriteLine();

                        // trova gli ambienti che hanno attuatori su quella linea bus e...
                        environments.Clear();

                        foreach (XmlNode node in plantDoc.SelectLocalBusEnvironmentsByInterface(BTSystem.Automation, kv.Value.Trim()))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // attuatori senza ambiente
                        nodecoll = plantDoc.SelectLocalBusEnvironmentZeroItems(BTSystem.Automation);
                        if (nodecoll != null && nodecoll.Count > 0)
                        {
                            environments.Add("0", "0");
                        }
                        foreach (XmlNode node in plantDoc.SelectLocalBusMultyWayItemsEnvironments(BTSystem.Automation))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // ...per ogni ambiente presente su quella linea bus cerca gli attuatori
                        foreach (KeyValuePair<string, string> env in environments)
                        {
                            nodecoll = plantDoc.SelectLocalBusEnvironmentActuators(BTSystem.Automation, kv.Value.Trim(), env.Value.Trim());

                            if (nodecoll.Count > 0)
                            {
                                tw.WriteLine("\t{0} {1}", resourceManager.GetString("Ambiente"), env.Value.Trim());

                                foreach (XmlNode node in nodecoll)
                                {
                                    XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                                    if (vc != null && vc.InnerText == "2")
                                    {
                                        // Local bus devices get a Dispositivo heading with their
                                        // ID_ITEM before the item block, which is then indented
                                        // three tabs instead of two. ID_ITEM is read without a
                                        // null check, so it must exist.
                                        tw.WriteLine("\t\t{0} {1}", resourceManager.GetString("Dispositivo"), node.SelectSingleNode("ID_ITEM").InnerText);
                                        emitItemNodeTXTV2(tw, node, "\t\t\t");
                                    }
                                    else
                                    {
                                        tw.WriteLine("\t\t{0} {1}", resourceManager.GetString("Dispositivo"), node.SelectSingleNode("ID_ITEM").InnerText);
                                        emitItemNodeTXT(tw, node, "\t\t\t");
                                        
                                    }
                                    // Two blank lines follow each local bus device, in addition to
                                    // the one left by the emitter.
                                    tw.WriteLine();
                                    tw.WriteLine();
                                }
                            }
                        }
                    }
                    // Comandi
                    nodecoll = plantDoc.SelectCommands(BTSystem.Automation);
                    if (nodecoll.Count > 0)
                    {
                        tw.WriteLine(resourceManager.GetString("Comandi"));
                        foreach (XmlNode node in nodecoll)
                        {
                            // Each command gets a Dispositivo heading with its ID_ITEM, followed
                            // by its item block two tabs deep.
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Dispositivo"), node.SelectSingleNode("ID_ITEM").InnerText);
                            XmlNode vc = node.SelectSingleNode("DIAGNOSTIC/VIRTUAL_CONF");
                            if (vc != null && vc.InnerText == "2")
                            {
                                emitItemNodeTXTV2(tw, node, "\t\t");
                            }
                            else
                            {
                                emitItemNodeTXT(tw, node, "\t\t");
                            }
                        }
                    }
                    // scrivo la parte termoregolazione
                    environments = new SortedList<string, string>();
                    tw.WriteLine();
                    tw.WriteLine();
                    // Starts the thermoregulation block; environments was replaced by a new set
                    // just above, so no automation environment is carried over.
                    tw.WriteLine(resourceManager.GetString("Termoregolazione"));
                    tw.WriteLine();
                    tw.WriteLine();

                    nodecoll = plantDoc.SelectInterfaces(BTSystem.Thermo);
                    if (nodecoll.Count > 0)
                    {
                        tw.WriteLine(resourceManager.GetString("Interfacce"));
                        tw.WriteLine();
                        foreach (XmlNode node in nodecoll)
                        {
                            // count carries on from the automation interfaces instead of
                            // restarting at 1.
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Interfaccia"), count++);
                            emitItemNodeTXT(tw, node, "\t\t");
                        }
                    }

                    // Montante Privato
                    tw.WriteLine();
                    tw.WriteLine(resourceManager.GetString("MontantePrivato"));
                    tw.WriteLine();
                    tw.WriteLine();

                    // trova gli ambienti che hanno comandi o attuatori collegati su tutti i bus
                    foreach (XmlNode node in plantDoc.SelectItemsEnvironments(BTSystem.Thermo))
                    {
                        // The zone key is the ITEM_VALUE of the CONF_ITEM whose ITEM_CONF is ZA,
                        // the same lookup as in ExportCSV; a node without it makes the export fail
                        // as KO.
                        string zona = node.SelectSingleNode("CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE").InnerText;
                        if (!environments.ContainsKey(zona))
                        {
                            environments.Add(zona, zona);
                        }
                    }

                    foreach (XmlNode node in plantDoc.SelectMultyWayItemsEnvironments(BTSystem.Thermo))
                    {
                        if (!environments.ContainsKey(node.InnerText))
                        {
                            environments.Add(node.InnerText, node.InnerText);
                        }
                    }
                    // attuatori senza ambiente
                    nodecoll = plantDoc.SelectEnvironmentZeroItems(BTSystem.Thermo);
                    if (nodecoll != null && nodecoll.Count > 0)
                    {
                        environments.Add("0", "0");
                    }

                    // e, per ognuno di quegli ambienti con attuatori, di scriverne gli attuatori
                    foreach (KeyValuePair<string, string> env in environments)
                    {
                        nodecoll = plantDoc.SelectEnvironmentActuators(BTSystem.Thermo, env.Value.Trim());
                        if (nodecoll.Count > 0)
                        {
                            // The zone heading shows the range built from the zone id; for
                            // example, zone 3 gives "30-39".
                            tw.WriteLine("\t{0} {1}0-{1}9", resourceManager.GetString("Zona"), env.Value.Trim());
                            foreach (XmlNode node in nodecoll)
                            {
                                // Thermoregulation items always use emitItemNodeTXT, whatever
                                // their VIRTUAL_CONF.
                                emitItemNodeTXT(tw, node, "\t\t");
                                tw.WriteLine();
                            }
                        }
                    }
                    // Montante Locale
                    // trova le linee bus che hanno attuatori
                    // The automation lines found above are not carried over.
                    lbinterfaces.Clear();
                    foreach (XmlNode node in plantDoc.SelectLocalBusInterfaces(BTSystem.Thermo))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    foreach (XmlNode node in plantDoc.SelectLocalBusMultiWayItemsInterfaces(BTSystem.Thermo))
                    {
                        if (!lbinterfaces.ContainsKey(node.InnerText))
                        {
                            lbinterfaces.Add(node.InnerText, node.InnerText);
                        }
                    }
                    tw.WriteLine();
                    tw.WriteLine();

                    // per ogni linea bus con attuatori
                    foreach (KeyValuePair<string, string> kv in lbinterfaces)
                    {
                        tw.WriteLine("{0}: {1} 4, {2} {3}",
                            resourceManager.GetString("BusLocale"), resourceManager.GetString("Livello"),
                            resourceManager.GetString("Indirizzo"), kv.Value.Trim());
                        tw.WriteLine();

                        // trova gli ambienti che hanno attuatori su quella linea bus e...
                        environments.Clear();

                        foreach (XmlNode node in plantDoc.SelectLocalBusEnvironmentsByInterface(BTSystem.Thermo, kv.Value.Trim()))
                        {
                            // The key for each environment on this line comes from its ZA
                            // configuration value.
                            string zona = node.SelectSingleNode("CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE").InnerText;
                            if (!environments.ContainsKey(zona))
                            {
                                environments.Add(zona, zona);
                            }
                        }
                        // attuatori senza ambiente
                        nodecoll = plantDoc.SelectLocalBusEnvironmentZeroItems(BTSystem.Thermo);
                        if (nodecoll != null && nodecoll.Count > 0)
                        {
                            environments.Add("0", "0");
                        }
                        foreach (XmlNode node in plantDoc.SelectLocalBusMultyWayItemsEnvironments(BTSystem.Thermo))
                        {
                            if (!environments.ContainsKey(node.InnerText))
                            {
                                environments.Add(node.InnerText, node.InnerText);
                            }
                        }
                        // ...per ogni ambiente presente su quella linea bus cerca gli attuatori
                        foreach (KeyValuePair<string, string> env in environments)
                        {
                            // Unlike ExportCSV, this loop fetches the "0" group through
                            // SelectLocalBusEnvironmentActuators, the same query used for any
                            // other zone.
                            nodecoll = plantDoc.SelectLocalBusEnvironmentActuators(BTSystem.Thermo, kv.Value.Trim(), env.Value.Trim());

                            if (nodecoll.Count > 0)
                            {
                                tw.WriteLine("\t{0} {1}0-{1}9", resourceManager.GetString("Zona"), env.Value.Trim());

                                foreach (XmlNode node in nodecoll)
                                {
                                    tw.WriteLine("\t\t{0} {1}", resourceManager.GetString("Dispositivo"), node.SelectSingleNode("ID_ITEM").InnerText);
                                    emitItemNodeTXT(tw, node, "\t\t\t");
                                }
                            }
                            // These blank lines follow every zone of the line, including zones
                            // whose query returned nothing and so wrote no heading.
                            tw.WriteLine();
                            tw.WriteLine();
                        }
                    }
                    // Comandi
                    nodecoll = plantDoc.SelectCommands(BTSystem.Thermo);
                    if (nodecoll.Count > 0)
                    {
                        // Thermoregulation commands use the same heading-plus-block layout as
                        // automation commands, always with emitItemNodeTXT.
                        tw.WriteLine(resourceManager.GetString("Comandi"));
                        foreach (XmlNode node in nodecoll)
                        {
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Dispositivo"), node.SelectSingleNode("ID_ITEM").InnerText);
                            emitItemNodeTXT(tw, node, "\t\t");
                        }
                    }

                    // Set only after the last section is written, while the writer is still open.
                    res.Status = Message.msgStatus.OK;

                }

            }
            catch (Exception ex)
            {
                // The same error text as in ExportCSV, logged under this method's qualified name.
                res.Body = string.Format("Errore nel salvataggio del file {0}: {1}", fileName, ex.Message);
                Utility.Log("Brarito.VirtualConfigurator.ExportHelper.ExportTXT", string.Format("{0}", res.Create()));
            }

            // ripristina la lingua corrente
            Thread.CurrentThread.CurrentUICulture = previousCi;

            // Returns OK, or KO with Body set; the saved UI culture has already been put back on
            // both paths.
            return res;
        }
    }
}
