using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalraVia.Common.BtDRAF;
using UPnPDevice;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class UPnPTests
    {
        /// <summary>
        /// Each device is the pipe-separated UDN, device type, friendly name, model name and MAC,
        /// followed by its KO value. That value holds semicolon-separated entries, each a KO and a
        /// system address joined by a comma, as in K1234H0P,12;150,7.
        /// </summary>
        private const string Photo = "uuid:photo-1|urn:schemas-calravia-it:device:Photopict:1|Front door|VVD 1|00:11:22:33:44:01|";
        private const string Gate = "uuid:gate-1|urn:schemas-calravia-it:device:GateRecorder:1|Gate|GR 2|00:11:22:33:44:02|";
        private const string Television = "uuid:tv-1|urn:schemas-upnp-org:device:MediaRenderer:1|Television|TV|00:11:22:33:44:03|";

        private static DeviceStandIn Play(int port, params string[] devices)
        {
            Environment.SetEnvironmentVariable("UPNPLIB_SSDP_ENDPOINT", "127.0.0.1:" + port);
            DeviceStandIn standIn = new DeviceStandIn(port, devices);
            standIn.Start();
            return standIn;
        }

        [Fact]
        public void GetUPnPListAnswersTheDevicesCarryingTheListedKOs()
        {
            // The television also carries K1234H0P, yet only the photo and gate devices appear in
            // the expected reply, so the MediaRenderer is left out.
            DeviceStandIn standIn = Play(19100, Photo + "K1234H0P,12;150,7", Gate + "K2171H0P", Television + "K1234H0P");
            try
            {
                using (Page cmd = new Page(9000))
                {
                    // Line breaks and double spaces are stripped so the indented reply compares as
                    // one line.
                    string reply = cmd.Ask("<root op='GETUPNPLIST'>K1234H0P,K2171H0P</root>").Replace("\r", "").Replace("\n", "").Replace("  ", "");
                    Assert.Equal("<root op='GETUPNPLIST' sk='COMMAND' status='OK'>"
                        + "<item KO=\"K1234H0P\"><param name=\"IP_ADDRESS\">127.0.0.1</param><param name=\"ITEM_DEFAULT_DESC\">VVD 1</param><param name=\"ITEM_USER_DESC\">Front door</param><param name=\"MACADDRESS\">00:11:22:33:44:01</param></item>"
                        + "<item KO=\"K2171H0P\"><param name=\"IP_ADDRESS\">127.0.0.1</param><param name=\"ITEM_DEFAULT_DESC\">GR 2</param><param name=\"ITEM_USER_DESC\">Gate</param><param name=\"MACADDRESS\">00:11:22:33:44:02</param></item></root>", reply);
                    // A KO that no device carries still answers OK, with an empty element.
                    Assert.Equal("<root op='GETUPNPLIST' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='GETUPNPLIST'>K9999</root>"));
                }
            }
            finally
            {
                standIn.Stop();
            }
        }

        [Fact]
        public void BtDRAFFindsLooksUpAndLosesDevices()
        {
            DeviceStandIn standIn = Play(19101, Photo + "K1,5;150,7", Gate + "K1,5;150,8;K2", Television + "K1,5");
            BtDRAF draf = new BtDRAF(Path.Combine(Path.GetTempPath(), "vc-draf"));
            List<string> added = new List<string>(), changed = new List<string>(), removed = new List<string>();
            AutoResetEvent stopped = new AutoResetEvent(false);
            draf.DeviceAdded += xml => { lock (added) added.Add(xml); };
            draf.VarChanged += xml => { lock (changed) changed.Add(xml); };
            draf.DeviceRemoved += udn => { lock (removed) removed.Add(udn); };
            draf.StopWait += () => stopped.Set();
            // MinWaitTime reads back clamped to 1000..30000: 500 becomes 1000 and 60000 becomes
            // 30000. Setting it to 1000 keeps the search short.
            draf.MinWaitTime = 500;
            Assert.Equal(1000, draf.MinWaitTime);
            draf.MinWaitTime = 60000;
            Assert.Equal(30000, draf.MinWaitTime);
            draf.MinWaitTime = 1000;

            // Refresh returns at once with IsReady still false; StopWait fires when the search
            // ends, and IsReady is true after that.
            draf.Refresh();
            Assert.False(draf.IsReady);
            Assert.True(stopped.WaitOne(20000));
            Assert.True(draf.IsReady);
            Assert.True(draf.IsLogging);

            // Only two devices are added, because the television is not tracked.
            Assert.Equal(2, added.Count);
            Assert.Contains("<udn>uuid:photo-1</udn><mac>00:11:22:33:44:01</mac><ip>127.0.0.1</ip><modelname>VVD 1</modelname><friendlyname>Front door</friendlyname>", added);
            // The gate's KO value reaches listeners as a VarChanged entry.
            Assert.Contains("<udn>uuid:gate-1</udn><serviceid>urn:calravia-it:serviceId:KO</serviceid><variable>KO</variable><value>K1,5;150,8;K2</value>", changed);
            Assert.Contains("<value>K1,5;150,7</value>", draf.GetServices("udn", "uuid:photo-1"));
            Assert.Contains("<udn>uuid:gate-1</udn>", draf.GetDevices("modelname", "GR 2"));

            string both = draf.GetDevicesFromKO("K1");
            Assert.Contains("uuid:photo-1", both);
            Assert.Contains("uuid:gate-1", both);
            Assert.DoesNotContain("uuid:tv-1", both);
            Assert.Contains("uuid:gate-1", draf.GetDevicesFromKO("K2"));
            // K1,5 is carried by both photo and gate, and this lookup then gives an empty UPNPData
            // and 0.0.0.0.
            Assert.EndsWith("<UPNPData />", draf.GetDeviceFromKOAndSysaddress("K1", "5"));
            Assert.Equal("0.0.0.0", draf.GetIPFromKOAndSysaddress("K1", "5"));
            // 150 is matched as the KO and 8 as the address, so the gate's 150,8 entry is found.
            Assert.Contains("uuid:gate-1", draf.GetDeviceFromKOAndSysaddress("150", "8"));
            Assert.Equal("127.0.0.1", draf.GetIPFromSysAddress("7"));
            Assert.Equal("0.0.0.0", draf.GetIPFromSysAddress("9"));

            standIn.Stop();
            // Waits up to 5 seconds (50 × 100 ms) for both removals; the UDNs are sorted because
            // the order of removal is not fixed.
            for (int i = 0; i < 50 && removed.Count < 2; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { "uuid:gate-1", "uuid:photo-1" }, removed.ToArray().OrderBy(udn => udn));
            Assert.EndsWith("<UPNPData />", draf.GetDevices("udn", "uuid:photo-1"));

            // A new search starts from empty tables, so the device now at address 7 is the only one.
            standIn = Play(19101, Photo.Replace("photo-1", "photo-2") + "150,7");
            try
            {
                draf.Refresh();
                // Polls IsReady for up to 20 seconds, since the earlier StopWait signal has
                // already been consumed.
                for (int i = 0; i < 200 && !draf.IsReady; i++)
                    Thread.Sleep(100);
                Assert.Equal("127.0.0.1", draf.GetIPFromSysAddress("7"));
            }
            finally
            {
                standIn.Stop();
            }
        }
    }
}
