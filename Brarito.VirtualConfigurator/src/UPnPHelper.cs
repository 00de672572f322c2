/*
 * Turns the asynchronous device discovery of a BtDRAF manager into one blocking, timed call. The
 * constructor subscribes to StopWait, whose handler sets a ManualResetEvent. ListDevices starts a
 * Refresh, waits on that event up to the timeout, then queries devices for each KO code and
 * flattens them into item XML inside a Message body. The finally block resets the event so that
 * the next call waits for a fresh signal. Close unsubscribes and closes the event, and public
 * Dispose calls Close.
 */
using System;
using System.Linq;
using System.Threading;

using System.Xml.Linq; 

using CalraVia.Common;
using CalraVia.Common.BtDRAF;

namespace Brarito.VirtualConfigurator
{
	/// <summary>
	/// BT Device Recognizer and AddresserLib helper
	/// </summary>
	class UPnPHelper : IDisposable
    {        
        /// <summary>
        /// Starts unsignaled; it is set only by the StopWait handler and reset after every
        /// ListDevices call.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);
        private BtDRAF upnpManager = new BtDRAF();
        private bool disposed = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="UPnPHelper"/> class.
        /// </summary>
        public UPnPHelper()
        {
            this.upnpManager.StopWait += new StopWaitHandler(this.upnpManager_StopWait);
        }

        /// <summary>
        /// Handles the StopWait event of the upnpManager control.
        /// </summary>
        private void upnpManager_StopWait()
        {
            // Releases the WaitOne that ListDevices is blocked on once the manager raises
            // StopWait.
            this.mre.Set();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>        
        public void Close()
        {
            if (this.upnpManager != null)
            {
                // A new delegate instance still unsubscribes, because delegate removal matches on
                // target and method.
                this.upnpManager.StopWait -= new StopWaitHandler(this.upnpManager_StopWait);
            }

            if (this.mre != null)
            {
                this.mre.Close();
            }
        }       

        /// <summary>
        /// Returns the list of photo-pict devices (VVD, GateRecorder, Access Places Adapter, MHServer, Alien bridges...)
        /// </summary>
        /// <param name="koList">Knwon KO list. Normally K1234H0P = Photopict, K2171H0P = GateRecorder</param>
        /// <param name="upnpAsyncAnswerTimeout">The maximum milliseconds time to wait for an answer.</param>
        /// <returns>UPNPData</returns>
        public Message ListDevices(string[] koList, int upnpAsyncAnswerTimeout)
        {
            // Status starts as KO; only the ready path sets OK, so timeouts and exceptions return
            // KO with a message in Body.
            Message result = new Message(Message.msgStatus.KO);
            XDocument items = new XDocument();
            XDocument upnpItems = new XDocument();

            try
            {
                items.Add(new XElement("root"));

                this.upnpManager.Refresh();

                // WaitOne returns false if the timeout elapses before StopWait fires.
                if (this.mre.WaitOne(upnpAsyncAnswerTimeout))
                {
                    if (this.upnpManager.IsReady)
                    {
                        for (int i = 0; i < koList.Count(); i++)
                        {
                            // Readiness is checked again for each KO, so a KO is skipped if the
                            // manager stops being ready partway through the loop.
                            if (this.upnpManager.IsReady)
                            {
                                // Each device needs ip, modelname and friendlyname children; if
                                // one is missing, reading its Value throws, the catch below
                                // handles it, and the whole result stays KO.
                                foreach (XElement item in XDocument.Parse(this.upnpManager.GetDevicesFromKO(koList[i])).Element("UPNPData").Elements("device"))
                                {
                                    // A null content argument is ignored by XElement, so a device
                                    // without mac gets three params; with a mac, KO "K1" yields an
                                    // item with KO="K1" and four param children.
                                    items.Element("root").Add(
                                        new XElement(
                                            "item",
                                            new XAttribute("KO", koList[i]),
                                            new XElement("param", new XAttribute("name", "IP_ADDRESS"), item.Element("ip").Value),
                                            new XElement("param", new XAttribute("name", "ITEM_DEFAULT_DESC"), item.Element("modelname").Value),
                                            new XElement("param", new XAttribute("name", "ITEM_USER_DESC"), item.Element("friendlyname").Value),
                                            item.Element("mac") != null ? new XElement("param", new XAttribute("name", "MACADDRESS"), item.Element("mac").Value) : null));
                                }
                            }
                        }

                        if (items.Element("root").Elements().Count() > 0)
                        {
                            // Stripping the root tags leaves only the item elements; an empty root
                            // would print as "<root />", which these replacements would not
                            // remove, so the else branch handles that case.
                            result.Body = items.Element("root").ToString().Replace("<root>", string.Empty).Replace("</root>", string.Empty);
                        }
                        else
                        {
                            result.Body = string.Empty;
                        }

                        result.Status = Message.msgStatus.OK;
                    }
                    else
                    {
                        result.Body = "UPnP operation timeout";
                    }
                }
                else
                {
                    result.Body = "UPnP operation timeout";
                }
            }
            catch (Exception ex)
            {
                result.Body = ex.Message;
            }
            finally
            {
                // Runs even after exceptions or timeouts, so a signal left from this call cannot
                // satisfy the next wait.
                this.mre.Reset();
            }

            return result;
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        public void Dispose()
        {
            this.Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        /// <param name="disposing">A <see cref="T:System.Boolean"/> value indicating whether resources are released (true) or not (false).</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Close();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Releases resources.
        /// </summary>
        ~UPnPHelper()
        {
            // Passes false, so the finalizer only marks the instance disposed and does not call
            // Close.
            this.Dispose(false);
        }
    }
}
