/*
 * Declares the COM-visible callbacks for wait status, device arrival and removal, and service
 * variable changes or loss.
 */
using System;
using System.Runtime.InteropServices;

using CalraVia.Logger;
using CalraVia.Common;


namespace CalraVia.Common.BtDRAF
{
	/// <summary>
	/// As a dispatch interface, COM clients call these members by name through IDispatch rather
	/// than by vtable slot.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid ("b6e321c3-8218-453f-9d94-fe9d3aef0f81" )]
	public interface BtDRAFEvents
	{
		void StartWait( );
		void StopWait( );
		void DeviceAdded (string device);
		void DeviceRemoved(string UDN);
		void VarChanged(string service);
		void VarDied(string udn, string serviceID);
	}
}
