/*
 * Wraps a plant project XML tree and answers XPath queries that pick device ITEM elements, or
 * their configuration values. The queries filter by system type, bus level, interface address and
 * environment value. Each query method maps the system type to a tag, S_AUTOM for Automation and
 * S_TEMP_CTRL otherwise, formats it into a fixed XPath union and runs that against this document.
 * Methods that return ITEM lists pass them through SortBySubTag, which orders them by
 * BUS_USER_DESC and returns deep copies held in a separate document. The remaining methods return
 * live nodes of this document in document order. The queries keep no state beyond the loaded tree,
 * so after construction they can be called in any order.
 */
namespace Brarito.VirtualConfigurator
{
    using System.Collections.Generic;
    using System.Xml;
    /// <summary>
    /// Subclasses XmlDocument so the query helpers can call SelectNodes and SelectSingleNode
    /// directly on the loaded plant tree.
    /// </summary>
    internal class PlantXmlDoc : XmlDocument 
    {
        public PlantXmlDoc(XmlDocument doc)
        {
            // Re-parses the source document's InnerXml, so this instance builds its own node tree
            // and later edits to either document don't reach the other.
            LoadXml(doc.InnerXml);
        }

        /// <summary>
        /// Returns command items of the given system type, sorted by BUS_USER_DESC. An item
        /// qualifies if its ITEM_CODE is in the fixed code list and its DIAGNOSTIC/VIRTUAL_CONF is
        /// absent or not '2'. It also qualifies if its TYPE_OBJ is '1'; the last two branches
        /// together cover every TYPE_OBJ '1' item whatever its VIRTUAL_CONF.
        /// </summary>
        public System.Xml.XmlNodeList SelectCommands(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            // An XPath union returns each node once in document order, so an item matched by
            // several branches appears once. The first branch starts from //. and so accepts
            // APARTMENT_PHY under any parent, while the others require it directly under
            // PLANT_PROJECT.
            XmlNodeList unsortedNodeList =
                SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[(ITEM_CODE = 'HC/HS4680' or ITEM_CODE = 'L/H4656' or ITEM_CODE = 'L/H4655' or ITEM_CODE = 'L/H4653' or ITEM_CODE = 'L/H4652/3' or ITEM_CODE = 'L/H4652/2' or ITEM_CODE = 'L/H4651/2' or ITEM_CODE = '4563') and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))]|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[TYPE_OBJ='1' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))]|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[TYPE_OBJ='1' and SYSTEM_TYPE='{0}' and DIAGNOSTIC/VIRTUAL_CONF='2']",
                    systemTypeSubTag));

            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Returns bus-level-3 ITEMs assigned to an environment, sorted by BUS_USER_DESC.
        /// Automation items match when an A or A1 key equals the trimmed environment.
        /// Temperature-control items match when ZA equals it and a ZB or ZB1 entry also exists.
        /// environment must not be null, since it is trimmed.
        /// </summary>
        public System.Xml.XmlNodeList SelectEnvironmentActuators(Brarito.VirtualConfigurator.BTSystem systemType, string environment)
        {
            XmlNodeList unsortedNodeList;
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            string firstPart = string.Empty;
            // Environment '0' adds every bus-level-3 TYPE_OBJ '0' item of the system type as an
            // extra union branch. For Automation the two sub-branches, VIRTUAL_CONF absent or not
            // '2' and VIRTUAL_CONF '2', together cover all such items.
            if (environment.Trim() == "0")
            {
                if (systemType == BTSystem.Automation)
                    firstPart = string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][TYPE_OBJ='0']|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and DIAGNOSTIC/VIRTUAL_CONF='2'][TYPE_OBJ='0']|",
                        systemTypeSubTag);
                else
                    firstPart = string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}'][TYPE_OBJ='0']|",
                        "S_TEMP_CTRL");
            }

            if (systemType == BTSystem.Automation)
            {
                // firstPart either ends with '|' or is empty, so prefixing it adds the
                // zero-environment branch to the union or leaves the query unchanged. Items
                // carrying one of the listed command codes are excluded here; these are the codes
                // SelectCommands picks up. For VIRTUAL_CONF '2' items only the first OBJECT with
                // an A key in OBJECT_REF_LIST is checked, and /../../.. climbs from CONF_OBJECT
                // back through OBJECT and OBJECT_REF_LIST to the ITEM.
                unsortedNodeList = SelectNodes(string.Format("{0}//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{1}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H4653' and ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/2' and ITEM_CODE != '4563']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{2}']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{1}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][TYPE_OBJ='2']/CONF_ITEM[(ITEM_CONF='A' or ITEM_CONF='A1') and ITEM_VALUE='{2}']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{1}' and DIAGNOSTIC/VIRTUAL_CONF='2'][TYPE_OBJ='2']/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='A']][1]/CONF_OBJECT[KEY_CONF='A'  and KEY_VALUE='{2}']/../../..",
                    firstPart, systemTypeSubTag, environment.Trim()));
            }
            else
            {
                // Each /.. returns from the matched CONF_OBJECT or CONF_ITEM to its ITEM, so the
                // next step tests a sibling entry. For example, an item with ZA = '5' but no ZB or
                // ZB1 entry is left out when environment is '5'.
                unsortedNodeList = SelectNodes(string.Format("{0}//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{1}'][ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H4653' and ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/2' and ITEM_CODE != '4563']/CONF_OBJECT[KEY_CONF='ZA' and KEY_VALUE='{2}']/../CONF_OBJECT[KEY_CONF='ZB' or KEY_CONF='ZB1']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{1}'][TYPE_OBJ='2']/CONF_ITEM[ITEM_CONF='ZA' and ITEM_VALUE='{2}']/../CONF_ITEM[ITEM_CONF='ZB' or ITEM_CONF='ZB1']/..",
                    firstPart, systemTypeSubTag, environment.Trim()));
            }

            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Returns bus-level-3 TYPE_OBJ '0' items whose DIAGNOSTIC/VIRTUAL_CONF is '2', sorted by
        /// BUS_USER_DESC; the query depends on the system type only through the tag.
        /// </summary>
        public System.Xml.XmlNodeList SelectEnvironmentZeroItems(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            XmlNodeList unsortedNodeList;
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2') and TYPE_OBJ='0']",
                    systemTypeSubTag));
            else
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2') and TYPE_OBJ='0']",
                    systemTypeSubTag));

            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Returns interface items of the system type, sorted by BUS_USER_DESC: those coded F422 or
        /// F420, or those with TYPE_OBJ '3'.
        /// </summary>
        public System.Xml.XmlNodeList SelectInterfaces(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[(ITEM_CODE='F422' or ITEM_CODE='F420') and SYSTEM_TYPE='{0}']|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[TYPE_OBJ='3' and SYSTEM_TYPE='{0}']", systemTypeSubTag));
            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Lists environment sources for bus-level-3 items without sorting, and the node kind
        /// depends on the system type. Automation yields KEY_VALUE and ITEM_VALUE elements of A or
        /// A1 entries. Temperature control yields the ITEM elements that carry both a ZA and a ZB
        /// or ZB1 entry. Values repeat when several items share an environment, because the union
        /// removes only identical nodes.
        /// </summary>
        public System.Xml.XmlNodeList SelectItemsEnvironments(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList;
            if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))]/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))]/CONF_ITEM[(ITEM_CONF='A' or ITEM_CONF='A1')]/ITEM_VALUE",
                    systemTypeSubTag));
            else
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}']/CONF_OBJECT[KEY_CONF='ZA']/../CONF_OBJECT[KEY_CONF='ZB' or KEY_CONF='ZB1']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}']/CONF_ITEM[ITEM_CONF='ZA']/../CONF_ITEM[ITEM_CONF='ZB' or ITEM_CONF='ZB1']/..",
                    systemTypeSubTag));

            // These are live nodes of this document, unlike the copies SortBySubTag produces.
            return unsortedNodeList;
        }

        /// <summary>
        /// Bus-level-4 counterpart of SelectEnvironmentActuators, limited to items whose
        /// INTERFACE_ADDRESS equals the trimmed interfaceAddress; both strings must be non-null.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusEnvironmentActuators(Brarito.VirtualConfigurator.BTSystem systemType, string interfaceAddress, string environment)
        {
            XmlNodeList unsortedNodeList;
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            // For environment '0' the result is only the TYPE_OBJ '0' items on that interface;
            // unlike the bus-level-3 query, items whose A key equals '0' are not added. For other
            // environments the temperature-control branch accepts a ZA match alone, without the ZB
            // or ZB1 sibling that bus level 3 requires.
            if (environment.Trim() == "0")
            {
                if (systemType == BTSystem.Automation)
                    unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='0']|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and DIAGNOSTIC/VIRTUAL_CONF='2'][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='0']",
                        systemTypeSubTag, interfaceAddress.Trim()));
                else
                    unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='0']",
                        systemTypeSubTag, interfaceAddress.Trim()));
            }
            else if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][INTERFACE_ADDRESS='{1}'][ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H4653' and ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/2' and ITEM_CODE != '4563']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{2}']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF))][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='2']/CONF_ITEM[(ITEM_CONF='A' or ITEM_CONF='A1') and ITEM_VALUE='{2}']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and DIAGNOSTIC/VIRTUAL_CONF='2'][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='2']/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='A']][1]/CONF_OBJECT[KEY_CONF='A'  and KEY_VALUE='{2}']/../../..",
                    systemTypeSubTag, interfaceAddress.Trim(), environment.Trim()));

            else
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}'][ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H4653' and ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/2' and ITEM_CODE != '4563']/CONF_OBJECT[KEY_CONF='ZA' and KEY_VALUE='{2}']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}'][TYPE_OBJ='2']/CONF_ITEM[ITEM_CONF='ZA' and ITEM_VALUE='{2}']/..",
                    systemTypeSubTag, interfaceAddress.Trim(), environment.Trim()));

            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Lists environment sources on one local-bus interface without sorting; interfaceAddress
        /// is inserted untrimmed, so it must match INTERFACE_ADDRESS exactly. Automation yields
        /// KEY_VALUE and ITEM_VALUE elements of A or A1 entries found under any OBJECT of
        /// OBJECT_REF_LIST, in CONF_ITEM, or directly in CONF_OBJECT. Temperature control yields
        /// mixed kinds: OBJECT elements carrying ZA with ZB or ZB1, and ITEM elements whose
        /// CONF_ITEM entries do.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusEnvironmentsByInterface(Brarito.VirtualConfigurator.BTSystem systemType, string interfaceAddress)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");

            XmlNodeList unsortedNodeList;
            if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}']/OBJECT_REF_LIST/OBJECT/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}']/CONF_ITEM[(ITEM_CONF='A' or ITEM_CONF='A1')]/ITEM_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE",
                    systemTypeSubTag, interfaceAddress));
            else
                unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}']/OBJECT_REF_LIST/OBJECT/CONF_OBJECT[KEY_CONF='ZA']/../CONF_OBJECT[KEY_CONF='ZB' or KEY_CONF='ZB1']/..|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}'][INTERFACE_ADDRESS='{1}']/CONF_ITEM[ITEM_CONF='ZA']/../CONF_ITEM[ITEM_CONF='ZB' or ITEM_CONF='ZB1']/..",
                    systemTypeSubTag, interfaceAddress));

            return unsortedNodeList;
        }

        /// <summary>
        /// Returns bus-level-4 TYPE_OBJ '0' items on all interfaces whose VIRTUAL_CONF is absent or
        /// not '2', sorted by BUS_USER_DESC; the bus-level-3 SelectEnvironmentZeroItems instead
        /// requires '2'.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusEnvironmentZeroItems(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF!='2' or not(DIAGNOSTIC/VIRTUAL_CONF)) and TYPE_OBJ='0']",
                    systemTypeSubTag));
            return SortBySubTag(unsortedNodeList, "BUS_USER_DESC");
        }

        /// <summary>
        /// Returns the INTERFACE_ADDRESS element of each bus-level-4 item, unsorted and live. There
        /// is one node per item, so an address shared by several items appears several times;
        /// callers needing distinct addresses must compare InnerText.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusInterfaces(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList = SelectNodes(string.Format("//./APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}']/INTERFACE_ADDRESS|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}']/INTERFACE_ADDRESS",
                systemTypeSubTag));

            return unsortedNodeList;
        }

        /// <summary>
        /// For each bus-level-4 item with VIRTUAL_CONF '2', takes the first OBJECT in its
        /// OBJECT_REF_LIST that has an A CONF_ITEM and returns that entry's ITEM_VALUE elements.
        /// The [1] applies per OBJECT_REF_LIST, not to the whole result.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusMultiWayItemsInterfaces(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");

            XmlNodeList unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_ITEM[ITEM_CONF='A']][1]/CONF_ITEM[ITEM_CONF='A']/ITEM_VALUE",
                systemTypeSubTag));

            return unsortedNodeList;
        }

        /// <summary>
        /// Applies the same first-object rule as SelectLocalBusMultiWayItemsInterfaces, reading
        /// both CONF_ITEM and CONF_OBJECT forms: A keys for Automation, ZA keys otherwise. Each
        /// form picks its own first OBJECT, so one item can contribute a value from two different
        /// objects.
        /// </summary>
        public System.Xml.XmlNodeList SelectLocalBusMultyWayItemsEnvironments(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList;
            if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_ITEM[ITEM_CONF='A']][1]/CONF_ITEM[ITEM_CONF='A']/ITEM_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='A']][1]/CONF_OBJECT[KEY_CONF='A']/KEY_VALUE",
                    systemTypeSubTag));
            else
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_ITEM[ITEM_CONF='ZA']][1]/CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='ZA']][1]/CONF_OBJECT[KEY_CONF='ZA']/KEY_VALUE",
                    systemTypeSubTag));

            return unsortedNodeList;
        }

        /// <summary>
        /// Bus-level-3 version of SelectLocalBusMultyWayItemsEnvironments, also returning unsorted
        /// live value elements.
        /// </summary>
        public System.Xml.XmlNodeList SelectMultyWayItemsEnvironments(Brarito.VirtualConfigurator.BTSystem systemType)
        {
            string systemTypeSubTag = (systemType == Brarito.VirtualConfigurator.BTSystem.Automation ? "S_AUTOM" : "S_TEMP_CTRL");
            XmlNodeList unsortedNodeList;
            if (systemType == BTSystem.Automation)
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_ITEM[ITEM_CONF='A']][1]/CONF_ITEM[ITEM_CONF='A']/ITEM_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='A']][1]/CONF_OBJECT[KEY_CONF='A']/KEY_VALUE",
                    systemTypeSubTag));
            else
                unsortedNodeList = SelectNodes(string.Format("//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_ITEM[ITEM_CONF='ZA']][1]/CONF_ITEM[ITEM_CONF='ZA']/ITEM_VALUE|//PLANT_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3' and SYSTEM_TYPE='{0}' and (DIAGNOSTIC/VIRTUAL_CONF='2')]/OBJECT_REF_LIST/OBJECT[CONF_OBJECT[KEY_CONF='ZA']][1]/CONF_OBJECT[KEY_CONF='ZA']/KEY_VALUE",
                    systemTypeSubTag));

            return unsortedNodeList;
        }

        public string SelectProjectDate()
        {
            // Reads the first XML_DATA/DATE element anywhere in the tree. SelectSingleNode returns
            // null when none exists, so a project without one throws NullReferenceException.
            return SelectSingleNode("//./XML_DATA/DATE").InnerText;
        }

        public string SelectProjectName()
        {
            // //./@PROJECT_NAME takes the PROJECT_NAME attribute of the first element in document
            // order that has one; a missing attribute throws NullReferenceException the same way.
            return SelectSingleNode("//./@PROJECT_NAME").Value;
        }

        /// <summary>
        /// Orders nodes by the text that relativeXpathSortExpression selects in each, keeping input
        /// order among equal texts, and returns deep copies under a new &lt;items/&gt; root. A node
        /// where the expression selects nothing sorts with an empty text.
        /// </summary>
        public XmlNodeList SortBySubTag(XmlNodeList toSort, string relativeXpathSortExpression)
        {
            // count is the input position. Appended to every key, it makes the keys unique so
            // SortedList.Add never meets a duplicate, and it breaks ties in favour of earlier
            // nodes.
            int count = 0;
            // SortedList uses the default string comparer, which is culture-sensitive, so the
            // order follows the current culture rather than raw character codes.
            SortedList<string, XmlNode> unsortedItems = new SortedList<string, XmlNode>();
            foreach (XmlNode item in toSort)
            {
                string order;
                // The text is left-aligned and space-padded to 512 characters before the
                // five-digit position, so for texts up to 512 characters the position never mixes
                // into the text. For example, 'Hall' at index 3 becomes 'Hall', then 508 spaces,
                // then '00003', and sorts after 'Hall' at index 1. Longer texts are not truncated.
                if (item.SelectSingleNode(relativeXpathSortExpression) == null || item.SelectSingleNode(relativeXpathSortExpression).InnerText == null)
                    order = string.Format("{0,-512}{1:00000}", string.Empty, count);
                else
                    order = string.Format("{0,-512}{1:00000}", item.SelectSingleNode(relativeXpathSortExpression).InnerText, count);
                unsortedItems.Add(order, item);
                count++;
            }

            // Nodes of this document can't be appended to another document directly, so each one
            // is deep-copied with ImportNode into the fresh document first.
            XmlDocument sortedItems = new XmlDocument();
            sortedItems.LoadXml("<items/>");
            // SortedList enumerates Values in ascending key order, which is the sort order.
            foreach (XmlNode item in unsortedItems.Values)
            {
                sortedItems.SelectSingleNode("items").AppendChild(sortedItems.ImportNode(item, true));
            }
            // The list belongs to the new document, in sorted order. Its nodes are copies, so
            // edits to them don't change this PlantXmlDoc.
            return sortedItems.SelectSingleNode("items").ChildNodes;
        }
    }
}
