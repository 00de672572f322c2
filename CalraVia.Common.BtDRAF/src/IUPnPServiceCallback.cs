/*
 * Imports the native UPnP service callback interface, which the UPnP library uses to report state
 * variable changes and the loss of a service instance.
 */
using System;
using System.Runtime.InteropServices;
using UPNPLib;
using CalraVia.Logger;
using CalraVia.Common;

namespace CalraVia.Common.BtDRAF
{
	/// <summary>
	/// The interface is IUnknown-based, so methods bind by vtable position and their order must
	/// stay as is.
	/// </summary>
	[ComImport,
	Guid("31fadca9-ab73-464b-b67d-5c1d0f83c8b8"),
	InterfaceType (ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IUPnPServiceCallback
	{
		void StateVariableChanged(IUPnPService pus,[MarshalAs(UnmanagedType.LPWStr)]string pcwszStateVarName,object vaValue); 
		void ServiceInstanceDied(IUPnPService pus);
	}

}
