using System;

namespace CalraVia.Common.BtDRAF
{
    /// <summary>
    /// Arguments of the finder events that carry only the device UDN.
    /// </summary>
    public class DeviceFinderArgs : EventArgs
    {
        public DeviceFinderArgs(string udn)
        {
            UDN = udn;
        }

        /// <summary>
        /// Device UDN
        /// </summary>
        public string UDN { get; private set; }
    }

    /// <summary>
    /// Callback of the UPnP device finder: turns the finder's calls into the UPx events.
    /// </summary>
    public class DeviceFinderCallback : UPNPLib.IUPnPDeviceFinderCallback
    {
        public event UPxDelegateADD UPxDeviceAdded;
        public event UPxDelegate UPxDeviceRemoved;
        public event UPxDelegate UPxSearchComplete;

        public void DeviceAdded(int lFindData, UPNPLib.IUPnPDevice pDevice)
        {
            if (UPxDeviceAdded != null)
                UPxDeviceAdded(this, pDevice);
        }

        public void DeviceRemoved(int lFindData, string bstrUDN)
        {
            if (UPxDeviceRemoved != null)
                UPxDeviceRemoved(this, new DeviceFinderArgs(bstrUDN));
        }

        public void SearchComplete(int lFindData)
        {
            if (UPxSearchComplete != null)
                UPxSearchComplete(this, new DeviceFinderArgs(null));
        }
    }
}
