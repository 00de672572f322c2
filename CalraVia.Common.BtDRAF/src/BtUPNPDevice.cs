/*
 * Builds a device record from a UPnP device and its description document, then registers one
 * callback per service so that state-variable changes and service deaths come back through
 * OnStateVariableChanged and OnServiceInstanceDied. Both handlers wrap the event as an action and
 * pass it to Forward, which runs it at once or queues it in heldEvents while no VarChangedForward
 * handler exists. Adding a handler replays the queue. heldEvents is also the lock that guards
 * varChangedForward.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CalraVia.Common.BtDRAF
{
    public delegate void VarChangedForwardHandler(string udn, string serviceID, string varName, string varValue);

    /// <summary>
    /// A CalraVia device found by the finder: its properties, and one ServiceFinderCallback per
    /// service whose events are forwarded with the device UDN. Events that come before
    /// VarChangedForward has a handler (BtDRAF attaches it after the constructor returns, and
    /// after VarDiedForward) are held and forwarded when it is attached.
    /// </summary>
    public class BtUPNPDevice
    {
        /// <summary>
        /// Each action keeps the values of its own event, and on replay the actions run in the
        /// order they arrived.
        /// </summary>
        private readonly List<Action> heldEvents = new List<Action>();
        private VarChangedForwardHandler varChangedForward;

        public event VarDiedHandler VarDiedForward;

        public event VarChangedForwardHandler VarChangedForward
        {
            add
            {
                lock (heldEvents)
                {
                    // The handler is combined before the replay because the held actions read
                    // varChangedForward only when they run.
                    varChangedForward += value;
                    foreach (Action held in heldEvents)
                        held();
                    heldEvents.Clear();
                }
            }
            remove
            {
                lock (heldEvents)
                    varChangedForward -= value;
            }
        }

        public BtUPNPDevice(string documentURL, UPNPLib.IUPnPDevice device, string ipAddress)
        {
            UDN = device.UniqueDeviceName;
            FriendlyName = device.FriendlyName;
            ModelName = device.ModelName;
            IpAddress = ipAddress;

            XmlDocument description = new XmlDocument();
            description.Load(documentURL);
            XmlNamespaceManager names = new XmlNamespaceManager(description.NameTable);
            names.AddNamespace("uns", "urn:schemas-upnp-org:device-1-0");
            // The XPath matches elements in the UPnP device namespace through the uns prefix; when
            // there is no macAddress element, MacAddress is an empty string.
            XmlNode mac = description.SelectSingleNode("//uns:device/uns:macAddress", names);
            MacAddress = mac == null ? string.Empty : mac.InnerText.Trim();

            foreach (UPNPLib.IUPnPService service in device.Services)
            {
                // The callback carries the UDN, which comes back to the handlers as deviceID.
                ServiceFinderCallback callback = new ServiceFinderCallback(UDN);
                callback.UPnPStateVariableChanged += OnStateVariableChanged;
                callback.UPnPServiceInstanceDied += OnServiceInstanceDied;
                service.AddCallback(callback);
            }
        }

        private void OnStateVariableChanged(object sender, UPNPLib.IUPnPService pus, string pcwszStateVarName, object vaValue, string deviceID)
        {
            string serviceID = pus.Id;
            // A null value becomes an empty string.
            Forward(() => varChangedForward(deviceID, serviceID, pcwszStateVarName, Convert.ToString(vaValue)));
        }

        private void OnServiceInstanceDied(object sender, UPNPLib.IUPnPService pus)
        {
            string serviceID = pus.Id;
            // VarDiedForward is checked when the action runs, not when it is queued.
            Forward(() => { if (VarDiedForward != null) VarDiedForward(UDN, serviceID); });
        }

        private void Forward(Action forward)
        {
            lock (heldEvents)
            {
                // Service deaths are held as well, because this test looks only at the change
                // handler.
                if (varChangedForward == null)
                {
                    heldEvents.Add(forward);
                    return;
                }
            }
            // Outside the lock: the handler takes BtDRAF's lock, which AddDevice holds while it
            // attaches the handler.
            forward();
        }

        public string UDN { get; private set; }
        public string MacAddress { get; private set; }
        public string IpAddress { get; private set; }
        public string ModelName { get; private set; }
        public string FriendlyName { get; private set; }
    }
}
