/*
 * Declares delegate types that mirror the event callbacks, plus delegates that carry a sender and
 * pass UPnP device and service objects from the UPnP library to subscribers.
 */
using UPNPLib;
using CalraVia.Logger;
using CalraVia.Common;

namespace CalraVia.Common.BtDRAF
{
	public delegate void StartWaitHandler(); 
	public delegate void StopWaitHandler();
	public delegate void DeviceAddedHandler(string device);
	public delegate void DeviceRemovedHandler(string UDN);
	public delegate void VarChangedHandler(string service);
	public delegate void VarDiedHandler(string udn, string serviceID);
	public delegate void UPxDelegate(object sender, DeviceFinderArgs e);
	public delegate void UPxDelegateADD(object sender, UPNPLib.IUPnPDevice e);
	public delegate void ServiceInstanceDiedDelegate(object sender, UPNPLib.IUPnPService pus);
	/// <summary>
	/// Adds a sender and a device ID string to the arguments of the COM state-change callback.
	/// </summary>
	public delegate void StateVariableChangedDelegate(object sender, UPNPLib.IUPnPService pus,string pcwszStateVarName, object vaValue,string deviceID);

}
