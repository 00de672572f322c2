// Example of the discovery library: mono BtDRAFExample.exe <log folder> <udn> <KO> <system address>
// Searches the network (UPNPLIB_SSDP_ENDPOINT), prints the look-ups for the given values, then
// prints the devices that leave until Enter is pressed.
using System;
using System.Threading;
using CalraVia.Common.BtDRAF;

class Program
{
    static void Main(string[] args)
    {
        BtDRAF draf = new BtDRAF(args[0]);
        ManualResetEvent ready = new ManualResetEvent(false);
        draf.StopWait += () => ready.Set();
        draf.DeviceRemoved += udn => Console.WriteLine("DeviceRemoved: " + udn);
        draf.Refresh();
        ready.WaitOne();
        Console.WriteLine("GetDevices(udn, {0}): {1}", args[1], draf.GetDevices("udn", args[1]));
        Console.WriteLine("GetServices(udn, {0}): {1}", args[1], draf.GetServices("udn", args[1]));
        Console.WriteLine("GetDevicesFromKO({0}): {1}", args[2], draf.GetDevicesFromKO(args[2]));
        Console.WriteLine("GetDeviceFromKOAndSysaddress({0}, {1}): {2}", args[2], args[3], draf.GetDeviceFromKOAndSysaddress(args[2], args[3]));
        Console.WriteLine("GetIPFromSysAddress({0}): {1}", args[3], draf.GetIPFromSysAddress(args[3]));
        Console.WriteLine("Log: {0} (logging: {1}); Enter ends", draf.LogPath, draf.IsLogging);
        Console.ReadLine();
        draf.IsLogging = false;
    }
}
