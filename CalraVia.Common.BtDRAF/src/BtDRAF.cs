using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Timers;
using System.Data;
using CalraVia.Logger;

namespace CalraVia.Common.BtDRAF
{
    /// <summary>
    /// Handle asynchronous device found/removed events as well as device data retrieval.
    /// </summary>
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(BtDRAFEvents))]
    public class BtDRAF
    {
        #region variables
        /// <summary>
        /// Assembly name
        /// </summary>
        private string glAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Reference to BtLogger object
        /// </summary>
        private BtLogger glLogger;

        //Device id used in SSDP discovery
        /// <summary>
        /// CalraVia device id used in SSDP device discovery.
        /// </summary>
        public const string BTDEVICEIDSTR = "urn:schemas-calravia-it:device";
        /// <summary>
        /// Prefix that a device description's deviceType must start with for the device to be
        /// accepted; it can be replaced through BtDeviceId.
        /// </summary>
        private string glBtDeviceId = BTDEVICEIDSTR;

        //Time to wait for another device before update device list
        /// <summary>
        /// Default time to wait if a new device is found.
        /// </summary>
        public const int WAITTIME = 5000;
        /// <summary>
        /// Quiet period in milliseconds after the last device or state event before StopWait fires;
        /// MinWaitTime keeps it between 1000 and 30000.
        /// </summary>
        private int glWaitTime = WAITTIME;
        private System.Timers.Timer glWaitTimer;

        /// <summary>
        /// Sorted list contaning found devices.
        /// </summary>
        private SortedList glUPNPDevicesSortedList = new SortedList();

        /// <summary>
        /// Dataset containing discovery information
        /// </summary>
        private DataSet glUPNPDataSet;

        /// <summary>
        /// Device list.
        /// </summary>
        private DataTable glDeviceTable;

        /// <summary>
        /// Services and state variables list.
        /// </summary>
        private DataTable glServiceTable;

        /// <summary>
        /// KO list.
        /// </summary>
        private DataTable glKOTable;

        #region Device table columns

        private DataColumn glDevColUDN;
        private DataColumn glDevColMAC;
        private DataColumn glDevColIP;
        private DataColumn glDevColFriendlyName;
        private DataColumn glDevColModelName;

        #endregion

        #region Service table columns

        private DataColumn glServColUDN;
        private DataColumn glServColService;
        private DataColumn glServColVariable;
        private DataColumn glServColValue;

        #endregion

        #region KO table colums

        private DataColumn glKOColUDN;
        private DataColumn glKOColService;
        private DataColumn glKOColKO;
        private DataColumn glKOColSysAddress;

        #endregion

        /// <summary>
        /// Dataset data converter.
        /// </summary>
        private XmlDataDocument glXmlDataConverter;

        /// <summary>
        /// Static, so one instance's Refresh marks the search as running for every instance in the
        /// process. The query methods return empty results while it is false.
        /// </summary>
        private static bool glSearchCompleted = true;

        /// <summary>
        /// UPNP device finder.
        /// </summary>
        private UPNPLib.UPnPDeviceFinderClass glUPNPFinder;

        /// <summary>
        /// UPNP device finder callback.
        /// </summary>
        private DeviceFinderCallback glUPNPFinderCallback;

        /// <summary>
        /// Async find handle.
        /// </summary>
        private int glFindData;

        #endregion

        #region methods
        /// <summary>
        /// Builds three tables (device, service, ko) inside one DataSet named "upnpdata". Those
        /// table, column and DataSet names become the XML element names returned to callers, so
        /// renaming any of them changes the output format.
        /// </summary>
        private void InitializeBtDRAF()
        {
            //Instancing discovery objects
            glUPNPFinderCallback = new DeviceFinderCallback();
            glUPNPFinder = new UPNPLib.UPnPDeviceFinderClass();

            //Discovery callback event assignment
            glUPNPFinderCallback.UPxDeviceAdded += new UPxDelegateADD(UPNPFinderCb_DeviceAdded);
            // Each table's columns are added first and named afterwards. Until the ColumnName
            // assignments below run, they carry the default names Column1, Column2 and so on.
            glUPNPFinderCallback.UPxDeviceRemoved += new UPxDelegate(UPNPFinderCb_DeviceRemoved);
            glUPNPFinderCallback.UPxSearchComplete += new UPxDelegate(UPNPFinderCb_SearchComplete);

            glUPNPDataSet = new DataSet();
            glDeviceTable = new DataTable();
            glServiceTable = new DataTable();
            glKOTable = new DataTable();

            glUPNPDataSet.DataSetName = "upnpdata";
            // The tables are added before TableName is set, so they take default names first. The
            // names given below are the ones the XML output uses.
            glUPNPDataSet.Tables.AddRange(new DataTable[] { glDeviceTable, glServiceTable, glKOTable });

            #region Device table columns .. Datacolumn types
            glDevColUDN = new DataColumn();
            glDevColMAC = new DataColumn();
            glDevColIP = new DataColumn();
            glDevColModelName = new DataColumn();
            glDevColFriendlyName = new DataColumn();

            glDeviceTable.Columns.AddRange(new DataColumn[] {glDevColUDN,
                                                                 glDevColMAC,
                                                                 glDevColIP,
                                                                 glDevColModelName,
                                                                 glDevColFriendlyName});

            // UDN is the device key; AddDevice relies on Rows.Contains and Rows.Find against this
            // key.
            glDeviceTable.PrimaryKey = new DataColumn[] { glDevColUDN };
            #endregion

            #region Device table tags .. Rows in dataset            
            glDeviceTable.TableName = "device";

            glDevColUDN.AllowDBNull = false;
            glDevColUDN.ColumnName = "udn";
            glDevColUDN.DefaultValue = "";

            glDevColMAC.AllowDBNull = false;
            glDevColMAC.ColumnName = "mac";
            glDevColMAC.DefaultValue = "";

            glDevColIP.AllowDBNull = false;
            glDevColIP.ColumnName = "ip";
            glDevColIP.DefaultValue = "";

            glDevColModelName.ColumnName = "modelname";
            glDevColFriendlyName.ColumnName = "friendlyname";
            #endregion

            #region Service table columns .. Datacolumn types
            glServColUDN = new DataColumn();
            glServColService = new DataColumn();
            glServColVariable = new DataColumn();
            glServColValue = new DataColumn();

            glServiceTable.Columns.AddRange(new DataColumn[] {glServColUDN,
                                                                  glServColService,
                                                                  glServColVariable,
                                                                  glServColValue});

            // A service row is keyed by the triple udn + serviceid + variable.
            glServiceTable.PrimaryKey = new DataColumn[] { glServColUDN, glServColService, glServColVariable };
            #endregion

            #region Service table tags .. Rows in dataset            
            glServiceTable.TableName = "service";

            glServColUDN.AllowDBNull = false;
            glServColUDN.ColumnName = "udn";
            glServColUDN.DefaultValue = "";

            glServColService.AllowDBNull = false;
            glServColService.ColumnName = "serviceid";
            glServColService.DefaultValue = "";

            glServColVariable.AllowDBNull = false;
            glServColVariable.ColumnName = "variable";
            glServColVariable.DefaultValue = "";

            glServColValue.AllowDBNull = false;
            glServColValue.ColumnName = "value";
            glServColValue.DefaultValue = "";
            #endregion

            #region KO table columns .. Datacolumn types
            glKOColUDN = new DataColumn();
            glKOColService = new DataColumn();
            glKOColKO = new DataColumn();
            glKOColSysAddress = new DataColumn();

            glKOTable.Columns.AddRange(new DataColumn[] {glKOColUDN,
                                                             glKOColService,
                                                             glKOColKO,
                                                             glKOColSysAddress});

            // A KO row is keyed by udn + serviceid + ko. Sysaddress is left out of the key and may
            // be null.
            glKOTable.PrimaryKey = new DataColumn[] { glKOColUDN, glKOColService, glKOColKO };
            #endregion

            #region KO table tags .. Rows in dataset            
            glKOTable.TableName = "ko";

            glKOColUDN.AllowDBNull = false;
            glKOColUDN.ColumnName = "udn";
            glKOColUDN.DefaultValue = "";

            glKOColService.AllowDBNull = false;
            glKOColService.ColumnName = "serviceid";
            glKOColService.DefaultValue = "";

            glKOColKO.AllowDBNull = false;
            glKOColKO.ColumnName = "ko";
            glKOColKO.DefaultValue = "";

            // This is the only column that accepts DBNull, because a KO entry without a comma has
            // no system address.
            glKOColSysAddress.AllowDBNull = true;
            glKOColSysAddress.ColumnName = "sysaddress";
            glKOColSysAddress.DefaultValue = "";
            #endregion

            // The XmlDataDocument stays in sync with the DataSet, so GetElementFromRow can turn
            // any row into its XML element. With constraints off, rows that share a key value are
            // accepted instead of throwing.
            glXmlDataConverter = new XmlDataDocument(glUPNPDataSet);
            // set the dataset constraints off
            glXmlDataConverter.DataSet.EnforceConstraints = false;

            //Set communication wait timer
            glWaitTimer = new System.Timers.Timer(glWaitTime);
            // The handler switches the timer off on its first tick, so it acts as a single shot
            // even though AutoReset is true by default.
            glWaitTimer.Elapsed += new ElapsedEventHandler(OnWaitTimeElapsed);

        }
        #endregion

        #region communication events
        /// <summary>
        /// Fired when communication time has expired
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnWaitTimeElapsed(Object source, ElapsedEventArgs e)
        {
            // StopWait only fires once the initial search has completed. During the initial
            // search, SearchComplete raises it instead.
            glWaitTimer.Enabled = false;
            //fire event 
            if ((glSearchCompleted) && (StopWait != null))            
                StopWait();
        }
        #endregion

        #region search events
        /// <summary>
        ///  Event raised when device find async search has expired.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UPNPFinderCb_SearchComplete(System.Object sender, DeviceFinderArgs e)
        {
            // Runs on the finder's callback when the initial asynchronous search ends, so the
            // device list is treated as complete from here on.
            try
            {
                //Async find is complete so we have the complete device list                
                //no need for wait timer
                glWaitTimer.Enabled = false;

                // From this point on, device and variable events restart the quiet-period timer,
                // and the query methods answer again.
                glSearchCompleted = true;

                //fire event
                if (StopWait != null)                
                    StopWait();

                glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_SearchComplete", "Stop search");
            }
            catch (Exception ex)
            {
                glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_DeviceRemoved", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Also runs for devices found during the initial search. In that case no timer is started,
        /// because SearchComplete will signal StopWait.
        /// </summary>
        private void UPNPFinderCb_DeviceAdded(System.Object sender, UPNPLib.IUPnPDevice e)
        {
            // Serializes all finder and forwarded service events against each other, because they
            // arrive on callback threads and modify the shared tables.
            lock (this)
            {
                try
                {
                    // After the search has completed, each event pushes StopWait further back.
                    // Example: with a 5000 ms wait and events at t=0 and t=3000, StopWait fires
                    // near t=8000.
                    if (glSearchCompleted)
                    {
                        //find is already complete and we are receiving new device events
                        //set/reset device found wait timer to update device list
                        if (glWaitTimer.Enabled)
                        {
                            //reset timer
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            // StartWait is raised only on the transition from idle to waiting, so
                            // a burst of events produces one StartWait/StopWait pair.
                            glWaitTimer.Enabled = true;
                            //fire event
                            if (StartWait != null)
                                StartWait();
                        }
                    }

                    //add device
                    AddDevice(e, glSearchCompleted);
                    glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_DeviceAdded", "UPNP device found: " + e.UniqueDeviceName.ToString());
                }
                catch (Exception ex)
                {
                    glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_DeviceAdded", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());                    
                }
            }
        }

        /// <summary>
        /// Same timer handling as DeviceAdded. The UDN comes from the finder arguments because the
        /// device object is not available on removal.
        /// </summary>
        private void UPNPFinderCb_DeviceRemoved(System.Object sender, DeviceFinderArgs e)
        {
            lock (this)
            {
                try
                {
                    if (glSearchCompleted)
                    {
                        //find is already complete and we are receiving new device events
                        //set/reset device found wait timer to update device list
                        if (glWaitTimer.Enabled)
                        {
                            //reset timer
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            //fire event
                            if (StartWait != null)
                                StartWait();
                        }
                    }

                    //remove device
                    String UDN = e.UDN;
                    // Does nothing when the UDN is not in the device table, for example for
                    // devices rejected as non-CalraVia.
                    RemoveDevice(UDN);
                    glLogger.AppendSLL(glAssemblyName, "UPNPFinderCb_DeviceRemoved", "UPNP device removed: " + UDN);
                }
                catch (Exception ex)
                {
                    glLogger.AppendMLL(glAssemblyName, "UPNPFinderCb_DeviceRemoved", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Raised through BtUPNPDevice.VarDiedForward. It restarts the quiet period and forwards
        /// udn and service id to VarDied, without touching the tables.
        /// </summary>
        private void UPNPServiceInstanceDiedForward(string udn, string serviceID)
        {
            lock (this)
            {
                try
                {
                    if (glSearchCompleted)
                    {
                        //find is already complete and we are receiving new device events
                        //set/reset device found wait timer to update device list
                        if (glWaitTimer.Enabled)
                        {
                            //reset timer
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            //fire event
                            if (StartWait != null)
                                StartWait();
                        }
                    }

                    //forward death of variable event                    
                    if (VarDied != null)
                        VarDied(udn, serviceID);

                    glLogger.AppendMLL(glAssemblyName, "UPNPServiceInstanceDiedForward", "Service died", "UDN: " + udn + "\r\n"
                        + "Service: " + serviceID);
                }
                catch (Exception ex)
                {
                    glLogger.AppendMLL(glAssemblyName, "UPNPServiceInstanceDiedForward", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
                }
            }
        }

        /// <summary>
        /// Raised through BtUPNPDevice.VarChangedForward. Every change is recorded in the service
        /// table and then published as XML through VarChanged.
        /// </summary>
        private void UPNPStateVariableChangedForward(string udn, string serviceID, string varName, string varValue)
        {
            lock (this)
            {
                try
                {
                    if (glSearchCompleted)
                    {
                        //find is already complete and we are receiving new device events
                        //set/reset device found wait timer to update device list
                        if (glWaitTimer.Enabled)
                        {
                            //reset timer
                            glWaitTimer.Interval = glWaitTime;
                        }
                        else
                        {
                            glWaitTimer.Enabled = true;
                            //fire event
                            if (StartWait != null)
                                StartWait();
                        }
                    }

                    //modify service table                    
                    string[] lsTempData = { udn, serviceID, varName, varValue };

                    // Values go in column order: udn, serviceid, variable, value. Because
                    // constraints are off, a repeated change of the same variable adds another row
                    // rather than replacing the earlier one.
                    DataRow loRow = glServiceTable.Rows.Add(lsTempData);

                    // Taken right after the insert, so the XML describes exactly this change.
                    XmlElement loServiceElement = glXmlDataConverter.GetElementFromRow(loRow);

                    #region KO table row modify
                    //if state variable modified is a column
                    if (varName == "KO")
                    {
                        // The KO value is a ';'-separated list of "ko,sysaddress" pairs, with
                        // empty entries dropped. Example: "12,3;150,7;20" gives the rows (12,3),
                        // (150,7) and (20,null) for this udn and service. They replace the rows of
                        // an earlier report.
                        foreach (DataRow loOldRow in glKOTable.Select("udn = '" + EscapeFilterValue(udn) + "' and serviceid = '" + EscapeFilterValue(serviceID) + "'"))
                            glKOTable.Rows.Remove(loOldRow);

                        string[] lsKOs = varValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] lsKOData;

                        foreach (string lsKO in lsKOs)
                        {
                            // Text after a second comma is ignored; only the first two fields are
                            // used.
                            lsKOData = lsKO.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            //if ko has no sysaddress funtion call contains only the ko
                            if (lsKOData.Length == 1)
                                lsKOData = new string[] { udn, serviceID, lsKOData[0], null };
                            else
                                lsKOData = new string[] { udn, serviceID, lsKOData[0], lsKOData[1] };

                            glKOTable.Rows.Add(lsKOData);
                        }
                    }
                    #endregion
                    //fire event
                    if (VarChanged != null)                        
                        VarChanged(loServiceElement.InnerXml);

                    glLogger.AppendMLL(glAssemblyName, "UPnPStateVariableChangedForward", "Variable changes value", "UDN: " + udn + "\r\n"
                        + "Service: " + serviceID + "\r\n"
                        + "Variable: " + varName + "\r\n"
                        + "Value: " + varValue);


                }
                catch (Exception ex)
                {
                    glLogger.AppendMLL(glAssemblyName, "UPNPStateVariableChangedForward", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
                }
            }
        }
        #endregion

        /// <summary>
        /// Downloads the device description at URL and accepts it only when the first deviceType
        /// below root starts with glBtDeviceId. DTDs are ignored rather than processed.
        /// </summary>
        private bool IsUPNPBtDevice(string URL)
        {
            XmlDocument loXmlDoc = new XmlDocument();

            XmlReaderSettings loReaderSettings = new XmlReaderSettings();
            loReaderSettings.DtdProcessing = DtdProcessing.Ignore;

            using (XmlReader loReader = XmlReader.Create(URL, loReaderSettings))
                loXmlDoc.Load(loReader);

            XmlNamespaceManager loXmlNames = new XmlNamespaceManager(loXmlDoc.NameTable);
            // UPnP device description documents use this default namespace, so the XPath needs a
            // prefix bound to it to match.
            loXmlNames.AddNamespace("uns", "urn:schemas-upnp-org:device-1-0");

            XmlNode loXmlNode = loXmlDoc.SelectSingleNode("//uns:root//uns:device//uns:deviceType", loXmlNames);

            if (loXmlNode != null)
            {
                if (loXmlNode.InnerText.StartsWith(glBtDeviceId, StringComparison.Ordinal))                
                    return true;
                else                
                    return false;
                
            }
            else            
                return false;            

        }

        /// <summary>
        /// Only devices that pass IsUPNPBtDevice are stored; others are logged and dropped. The
        /// rebuildPrp argument is not read here.
        /// </summary>
        private void AddDevice(UPNPLib.IUPnPDevice poDev, bool rebuildPrp)
        {
            try
            {
                UPNPLib.IUPnPDeviceDocumentAccess loDocAccess = (UPNPLib.IUPnPDeviceDocumentAccess)poDev;
                string PresentationURL = poDev.PresentationURL;

                //avoid null reference exception if PresentationURL is empty string or null                 
                if (string.IsNullOrEmpty(PresentationURL))
                {
                    glLogger.AppendSLL(glAssemblyName, "AddDevice", "IP Address Null: Add device failed.");
                    return;
                }

                if (PresentationURL.Contains("http://"))                                    
                    PresentationURL = PresentationURL.Replace("http://", string.Empty);
                
                // The path, from the first '/', is cut off before the port.
                if (PresentationURL.Contains("/"))                                    
                    PresentationURL = PresentationURL.Substring(0, PresentationURL.IndexOf('/'));
                
                if (PresentationURL.Contains(":"))                                    
                    PresentationURL = PresentationURL.Substring(0, PresentationURL.IndexOf(':'));                

                if (IsUPNPBtDevice(loDocAccess.GetDocumentURL()))
                {
                    BtUPNPDevice loBtDev = new BtUPNPDevice(loDocAccess.GetDocumentURL(), poDev,PresentationURL);

                    // A device announced again is ignored, which keeps the first row and the first
                    // event subscriptions.
                    if (glDeviceTable.Rows.Contains(loBtDev.UDN))
                    {
                        glLogger.AppendMLL(glAssemblyName, "AddDevice", "CalraVia Device already found", "UDN: " + loBtDev.UDN + "\r\n"
                            + "FriendlyName: " + loBtDev.FriendlyName + "\r\n"
                            + "PresentationURL: " + poDev.PresentationURL);
                        return;
                    }                    

                    glLogger.AppendMLL(glAssemblyName, "AddDevice", "New CalraVia Device", "UDN: " + loBtDev.UDN + "\r\n"
                            + "FriendlyName: " + loBtDev.FriendlyName + "\r\n"
                            + "PresentationURL: " + poDev.PresentationURL);
                    //store device properties in our internal device properties table
                    string[] lsDevPrpTemp = {loBtDev.UDN,
                                                loBtDev.MacAddress,
                                                loBtDev.IpAddress,
                                                loBtDev.ModelName,
                                                loBtDev.FriendlyName};

                    // Done before the table insert. If the sorted list already holds this UDN, Add
                    // throws, and no row is added and no event is raised.
                    glUPNPDevicesSortedList.Add(loBtDev.UDN, loBtDev);

                    // Values follow the column order: udn, mac, ip, modelname, friendlyname.
                    DataRow loRow = glDeviceTable.Rows.Add(lsDevPrpTemp);
                    XmlElement loDeviceElement = glXmlDataConverter.GetElementFromRow(loRow);

                    //variables died and modified are preprocessed here
                    loBtDev.VarDiedForward += UPNPServiceInstanceDiedForward;

                    loBtDev.VarChangedForward += UPNPStateVariableChangedForward;


                    //fire event
                    if (DeviceAdded != null)                        
                        DeviceAdded(loDeviceElement.InnerXml);

                }
                else
                {
                    glLogger.AppendSLL(glAssemblyName, "AddDevice", "Not a CalraVia device");
                }
            }
            catch (Exception ex)
            {
                glLogger.AppendMLL(glAssemblyName, "AddDevice", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Remove device from history and device list.
        /// </summary>
        /// <param name="UDN"></param>
        private void RemoveDevice(string udn)
        {
            // The device row is removed, but its service and KO rows stay in place.
            try
            {
                // Remove from HE List
                if (glDeviceTable.Rows.Contains(udn))
                {
                    glUPNPDevicesSortedList.Remove(udn);

                    DataRow loRow = glDeviceTable.Rows.Find(udn);
                    glDeviceTable.Rows.Remove(loRow);
                
                    //fire event
                    if (DeviceRemoved != null)
                        DeviceRemoved(udn);

                    glLogger.AppendSLL(glAssemblyName, "RemoveUPNPDevice", "CalraVia Device Removed, UDN: " + udn);
                    
                }
            }
            catch (Exception ex)
            {

                glLogger.AppendMLL(glAssemblyName, "AddDevice", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Remove all device and service history
        /// </summary>
        private void ClearDevices()
        {
            try
            {
                glUPNPDevicesSortedList.Clear();

                int i = 0;

                //clear services
                if (glServiceTable.Rows.Count > 0)
                {
                    // i stays 0, so each pass removes the first row until the table is empty.
                    while (i < glServiceTable.Rows.Count)
                        glServiceTable.Rows.RemoveAt(i);
                }

                //clear devices
                if (glDeviceTable.Rows.Count > 0)
                {
                    // This reuses i, which is still 0 after the service loop.
                    while (i < glDeviceTable.Rows.Count)
                        glDeviceTable.Rows.RemoveAt(i);
                }

                //clear KOs
                if (glKOTable.Rows.Count > 0)
                {
                    while (i < glKOTable.Rows.Count)
                        glKOTable.Rows.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                glLogger.AppendMLL(glAssemblyName, "StartSearchUPnP", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Escape a value to be used inside a quoted filter expression.
        /// </summary>
        /// <param name="value">Value to escape.</param>
        /// <returns>Escaped value.</returns>
        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes so a value can sit inside '...' in a DataTable.Select filter.
            // Example: O'Neil becomes 'O''Neil'.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Device list row by KO and system address.
        /// </summary>
        /// <param name="KO"></param>
        /// <param name="universalAddress"></param>
        /// <returns></returns>
        private DataRow[] GetDeviceRowFromKOAndSys(string KO, string universalAddress)
        {
            // Returns null when the search is still running or nothing matches. Otherwise it
            // returns matching device rows.
            DataRow[] loFoundRows, loKeyAddrRows = null;

            int i = 0;

            if (glSearchCompleted)
            {
                //selection based on key and sysaddress
                //it should select maximum of 1 record
                if (universalAddress == "")
                {
                    loFoundRows = glKOTable.Select("ko = '" + EscapeFilterValue(KO) + "'");

                    if (loFoundRows.Length >= 1)
                    {
                        string lsQuery = "udn = '" + EscapeFilterValue(Convert.ToString(loFoundRows[0]["udn"])) + "'";

                        // Builds "udn = 'a' or udn = 'b' ...". A device that lists the KO on
                        // several services appears once in the result, because rows are selected
                        // from the device table.
                        for (i = 1; i <= loFoundRows.Length - 1; i++)
                            lsQuery = lsQuery + " or udn = '" + EscapeFilterValue(Convert.ToString(loFoundRows[i]["udn"])) + "'";
                        

                        loKeyAddrRows = glDeviceTable.Select(lsQuery);
                    }
                }
                else
                {
                    loFoundRows = glKOTable.Select("ko = '" + EscapeFilterValue(KO) + "' and sysaddress = '" + EscapeFilterValue(universalAddress) + "'");
                    // The result must be unique. Zero matches, or two or more KO rows for this KO
                    // and address, both give null.
                    if (loFoundRows.Length == 1)
                        loKeyAddrRows = glDeviceTable.Select("udn = '" + EscapeFilterValue(Convert.ToString(loFoundRows[0]["udn"])) + "'");
                }
            }

            if (loKeyAddrRows != null)
                return loKeyAddrRows;
            
            return null;
        }

        #region Public functions

        /// <summary>
        /// The log folder is created under the user's Personal folder if it is missing. Logging is
        /// not started here, unlike the LogPath constructor.
        /// </summary>
        public BtDRAF()
        {
            string lsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\CalraVia\BtDRAF_0100\Log";

            if (!Directory.Exists(lsPath))
                Directory.CreateDirectory(lsPath);

            glLogger = new BtLogger(Assembly.GetExecutingAssembly().GetName().Name, 
                                    Assembly.GetExecutingAssembly().GetName().Version.Major,
                                    Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                    Assembly.GetExecutingAssembly().GetName().Version.Revision,
                                    lsPath);

            InitializeBtDRAF();
        }

        /// <summary>
        /// Initialize BtDRAF and start logging.
        /// </summary>
        /// <param name="LogPath">Log file path.</param>
        public BtDRAF(string LogPath)
        {
            if (!Directory.Exists(LogPath))
                Directory.CreateDirectory(LogPath);

            glLogger = new BtLogger(Assembly.GetExecutingAssembly().GetName().Name,
                                    Assembly.GetExecutingAssembly().GetName().Version.Major,
                                    Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                    Assembly.GetExecutingAssembly().GetName().Version.Revision,
                                    LogPath);

            glLogger.StartLog();
            
            InitializeBtDRAF();
        }

        /// <summary>
        /// Initialize BtDRAF with custom logger.
        /// </summary>
        /// <param name="Logger"></param>
        public BtDRAF(ref BtLogger Logger)
        {
            // The caller keeps ownership of the logger and its logging state.
            glLogger = Logger;

            InitializeBtDRAF();
        }

        /// <summary>
        /// Returns device xml based on parameter passed.
        /// </summary>
        /// <param name="param">Parameter for search.</param>
        /// <param name="value">Parameter value to search.</param>
        /// <returns>UPNP device XML</returns>
        public string GetDevices(string param, string value)
        {
            //Return device list on param value
            DataRow[] loDevRow;

            XmlDocument loReturnXml = new XmlDocument();            
            
            XmlDeclaration loReturnXmlHead;
            loReturnXmlHead = loReturnXml.CreateXmlDeclaration("1.0", "UTF-8", "yes");

            loReturnXml.AppendChild(loReturnXmlHead);

            XmlElement loDataElement = loReturnXml.CreateElement("UPNPData");

            // While a search is running, this returns an empty UPNPData element instead of a
            // partial list.
            // Read under the lock that the finder and service callbacks hold while they write.
            lock (this)
            {
                if (glSearchCompleted)
                {
                    loDevRow = glDeviceTable.Select(param + " = '" + EscapeFilterValue(value) + "'");

                    for (int i = 0; i <= loDevRow.Length - 1; i++)                
                        loDataElement.AppendChild(loReturnXml.ImportNode(glXmlDataConverter.GetElementFromRow(loDevRow[i]), true));       

                }
            }
            
            loReturnXml.AppendChild(loDataElement);
            return loReturnXml.InnerXml;

        }

        /// <summary>
        /// Return services xml based on parameter passed.
        /// </summary>
        /// <param name="param">Parameter for search.</param>
        /// <param name="value">Parameter value to search.</param>
        /// <returns>UPNP service XML</returns>
        public string GetServices(string param, string value)
        {
            //Return device services on param value
            DataRow[] loServiceRow;

            XmlDocument loReturnXml = new XmlDocument();
            
            XmlDeclaration loReturnXmlHead;
            loReturnXmlHead = loReturnXml.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            
            loReturnXml.AppendChild(loReturnXmlHead);

            XmlElement loDataElement = loReturnXml.CreateElement("UPNPData");

            lock (this)
            {
                if (glSearchCompleted)
                {
                    loServiceRow = glServiceTable.Select(param + " = '" + EscapeFilterValue(value) + "'");

                    for (int i = 0; i <= loServiceRow.Length - 1; i++)                
                        loDataElement.AppendChild(loReturnXml.ImportNode(glXmlDataConverter.GetElementFromRow(loServiceRow[i]), true));                

                }
            }

            loReturnXml.AppendChild(loDataElement);
            return loReturnXml.InnerXml ;

        }

        /// <summary>
        /// Start searching for CalraVia UPNP events.
        /// </summary>
        public void Refresh()
        {
            try
            {
                //if device are beeing searched exit.
                if (!glSearchCompleted)
                {
                    glLogger.AppendSLL(glAssemblyName, "Refresh", "Search already started");
                    return;
                }

                // Cleared before the new search starts, so results found by the new search are not
                // wiped, and under the lock, as the callbacks of an earlier search may still write.
                lock (this)
                    ClearDevices();

                //Create new search
                glFindData = glUPNPFinder.CreateAsyncFind("upnp:rootdevice", Convert.ToUInt32(0), glUPNPFinderCallback);

                glLogger.AppendSLL(glAssemblyName, "Refresh", "Start searching");

                //Mark search as not complete, before the search can complete on another thread
                glSearchCompleted = false;

                glUPNPFinder.StartAsyncFind(glFindData);

                //fire event
                if (StartWait != null)
                    StartWait();
            }
            catch (Exception ex)
            {
                // A search that failed to start is not running, so Refresh can be tried again.
                glSearchCompleted = true;
                glLogger.AppendMLL(glAssemblyName, "Refresh", "Exception", ex.Message.ToString() + "\r\n" + ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Get IP Address based on KO = 150 (Ethernet Address)
        /// </summary>
        /// <param name="universalAddress"What address to be looked for.</param>
        /// <returns>IP Address</returns>
        public string GetIPFromSysAddress(string universalAddress)
        {
            return GetIPFromKOAndSysaddress("150", universalAddress);
        }

        /// <summary>
        /// Get IP Address based on KO and Universal Address
        /// </summary>
        /// <param name="KO">KO to be looked for.</param>
        /// <param name="universalAddress">Universal address to be looked for.</param>
        /// <returns>IP Address</returns>
        public string GetIPFromKOAndSysaddress(string KO, string universalAddress)
        {
            
            string lsTempIP = "0.0.0.0";

            lock (this)
            {
                DataRow[] loDev = GetDeviceRowFromKOAndSys(KO, universalAddress);            

                // When the address is empty, several devices may match; the IP of the first one is
                // used.
                if (loDev != null && loDev.Length > 0)
                    lsTempIP = (string)loDev[0]["ip"];
            }

            return lsTempIP;
        }

        /// <summary>
        /// Get devices in xml format based on KO and universal address 
        /// </summary>
        /// <param name="KO">KO to be looked for.</param>
        /// <param name="universalAddress">Universal address to be looked for.</param>
        /// <returns>Xml string.</returns>
        public string GetDeviceFromKOAndSysaddress(string KO, string universalAddress)
        {
            DataRow[] loDeviceRow;

            XmlDocument loReturnXml = new XmlDocument();            
            
            XmlDeclaration loReturnXmlHead;
            loReturnXmlHead = loReturnXml.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            
            loReturnXml.AppendChild(loReturnXmlHead);

            XmlElement loDataElement = loReturnXml.CreateElement("UPNPData");

            lock (this)
            {
                if (glSearchCompleted)
                {
                    loDeviceRow = GetDeviceRowFromKOAndSys(KO, universalAddress);

                    if (loDeviceRow != null && loDeviceRow.Length > 0)
                        loDataElement.AppendChild(loReturnXml.ImportNode(glXmlDataConverter.GetElementFromRow(loDeviceRow[0]), true));
                }
            }
            loReturnXml.AppendChild(loDataElement);
            return loReturnXml.InnerXml;
        }

        /// <summary>
        /// Get devices in xml format based on KO.
        /// </summary>
        /// <param name="KO">KO to be looked for.</param>
        /// <returns>Xml string.</returns>
        public string GetDevicesFromKO(string KO)
        {
            DataRow[] loDeviceRow;
            XmlDocument loReturnXml = new XmlDocument();
            
            XmlDeclaration loReturnXmlHead;
            loReturnXmlHead = loReturnXml.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            
            loReturnXml.AppendChild(loReturnXmlHead);

            XmlElement loDataElement = loReturnXml.CreateElement("UPNPData");

            lock (this)
            {
                if (glSearchCompleted)
                {
                    // The empty address selects every device that exposes this KO.
                    loDeviceRow = GetDeviceRowFromKOAndSys(KO, "");

                    if (loDeviceRow != null)
                    {
                        for (int i = 0; i <= loDeviceRow.Length - 1; i++)                    
                            loDataElement.AppendChild(loReturnXml.ImportNode(glXmlDataConverter.GetElementFromRow(loDeviceRow[i]), true));                    
                    }
                }
            }

            loReturnXml.AppendChild(loDataElement);
            return loReturnXml.InnerXml ;
        }
        #endregion

        #region events

        public event StartWaitHandler StartWait;
        public event StopWaitHandler StopWait;
        public event DeviceAddedHandler DeviceAdded;
        public event DeviceRemovedHandler DeviceRemoved;
        public event VarChangedHandler VarChanged;
        public event VarDiedHandler VarDied;

        #endregion

        #region properties
        /// <summary>
        /// BTDRAF device id.
        /// </summary>
        public string BtDeviceId
        {
            get
            {
                return glBtDeviceId;
            }
            set
            {
                glBtDeviceId = value;
            }
        }
        /// <summary>
        /// Set minimum wait time when a new device is discovered.
        /// </summary>
        public int MinWaitTime
        {
            get
            {
                return glWaitTime;
            }
            // Clamped to 1000..30000 ms. Example: 500 becomes 1000 and 60000 becomes 30000. The
            // running timer takes the new interval immediately.
            set
            {
                if (value < 1000)
                    glWaitTime = 1000;                
                else if (value > 30000)
                    glWaitTime = 30000;
                else
                    glWaitTime = value;
                
                glWaitTimer.Interval = glWaitTime;
            }
        }
        /// <summary>
        /// Get/set logging function state.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                return glLogger.IsLogging();
            }
            set
            {
                if (value)                
                    glLogger.StartLog();
                else
                    glLogger.StopLog();
                
            }
        }

        /// <summary>
        /// Get/set logging path.
        /// </summary>
        public string LogPath
        {
            get
            {
                return glLogger.LogPath;
            }
            set
            {
                glLogger.LogPath = value;
            }
        }

        /// <summary>
        /// Return true if the search is complete.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return glSearchCompleted;
            }
        }
        #endregion
    }

    #region UPNP DELEGATES

    #region UPNP Services class
    /// <summary>
    /// COM callback for a single service. The UDN is stored so that handlers can tell which device
    /// a service event came from.
    /// </summary>
    public class ServiceFinderCallback : UPNPLib.IUPnPServiceCallback
    {
        private string _UDN;
        private event StateVariableChangedDelegate glUPnPStateVariableChanged;
        private event ServiceInstanceDiedDelegate glUPnPServiceInstanceDied;

        /// <summary>
        /// The add and remove accessors are synchronized, because COM callbacks can fire while
        /// handlers are being attached.
        /// </summary>
        public event StateVariableChangedDelegate UPnPStateVariableChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                glUPnPStateVariableChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                glUPnPStateVariableChanged -= value;
            }
        }

        public event ServiceInstanceDiedDelegate UPnPServiceInstanceDied
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                glUPnPServiceInstanceDied += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                glUPnPServiceInstanceDied -= value;
            }
        }

        public ServiceFinderCallback(string udn)
        {
            UDN = udn;
        }

        /// <summary>
        /// Device UDN
        /// </summary>
        public string UDN
        {
            get { return _UDN; }
            set { _UDN = value; }
        }

        /// <summary>
        /// Handlers run before the COM reference to pus is released, so they must not keep pus for
        /// later use.
        /// </summary>
        protected virtual void OnStateVariableChanged(UPNPLib.IUPnPService pus, string pcwszStateVarName, object vaValue)
        {
            if (glUPnPStateVariableChanged != null)
                glUPnPStateVariableChanged(this, pus, pcwszStateVarName, vaValue, UDN);            

            try
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pus);
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected virtual void OnServiceInstanceDied(UPNPLib.IUPnPService pus)
        {
            if (glUPnPServiceInstanceDied != null)
                glUPnPServiceInstanceDied(this, pus);
            try
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pus);
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region IUPnPServiceCallback Members
        /// <summary>
        /// This is the COM entry point; the work happens in OnStateVariableChanged.
        /// </summary>
        public void StateVariableChanged(UPNPLib.IUPnPService pus, string pcwszStateVarName, object vaValue)
        {
            OnStateVariableChanged(pus, pcwszStateVarName, vaValue);

            try
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pus);
            }
            catch (Exception)
            {
                throw;
            }

        }
        public void ServiceInstanceDied(UPNPLib.IUPnPService pus)
        {
            OnServiceInstanceDied(pus);

            try
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pus);
            }
            catch (Exception)
            {
                throw;
            }
        } 
        #endregion
    }
    #endregion

    #endregion
}
