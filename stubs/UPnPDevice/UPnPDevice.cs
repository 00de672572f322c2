// Stand-in for the UPnP devices of the home network, which are hardware. It plays the devices
// given on its command line: answers an SSDP M-SEARCH on 127.0.0.1, serves each device
// description, accepts a GENA SUBSCRIBE to the device's one service and sends the initial NOTIFY
// with its KO state variable, and when it stops sends ssdp:byebye to those that searched it.
// Start: mono UPnPDevice.exe [--ssdp-port N] "udn|deviceType|friendly name|model name|mac|KO" ...
//   KO as the device's KO variable, "ko,sysaddress;ko;..."; --ssdp-port is 1900 by default.
// Enter, the end of its input or Ctrl+C stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace UPnPDevice
{
    public class DeviceStandIn
    {
        private readonly string[][] devices;
        private readonly UdpClient ssdp;
        private readonly TcpListener http = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<IPEndPoint> searchers = new List<IPEndPoint>();

        public DeviceStandIn(int ssdpPort, IEnumerable<string> devices)
        {
            this.devices = devices.Select(device => device.Split('|')).ToArray();
            ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
        }

        public static void Main(string[] args)
        {
            bool portGiven = args.Length > 1 && args[0] == "--ssdp-port";
            int port = portGiven ? int.Parse(args[1]) : 1900;
            DeviceStandIn standIn = new DeviceStandIn(port, args.Skip(portGiven ? 2 : 0));
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            standIn.Start();
            Console.WriteLine("UPnP device stand-in: {0} device(s), SSDP on 127.0.0.1:{1}; Enter, end of input or Ctrl+C stops it", standIn.devices.Length, port);
            stop.WaitOne();
            standIn.Stop();
        }

        public void Start()
        {
            http.Start();
            new Thread(Search) { IsBackground = true }.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Says ssdp:byebye for every device to every searcher, then stops answering.
        /// </summary>
        public void Stop()
        {
            // SSDP sends ssdp:byebye to the multicast group, but this stub sends it only by
            // unicast to endpoints that have searched it. It sends one root-device notice per
            // device and none for device or service types.
            lock (searchers)
                foreach (IPEndPoint searcher in searchers)
                    foreach (string[] device in devices)
                        Send(searcher, string.Format("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: upnp:rootdevice\r\nNTS: ssdp:byebye\r\nUSN: {0}::upnp:rootdevice\r\n\r\n", device[0]));
            ssdp.Close();
            http.Stop();
        }

        private string BaseUrl
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port; }
        }

        private void Send(IPEndPoint to, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            ssdp.Send(bytes, bytes.Length, to);
        }

        private void Search()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    Dictionary<string, string> headers = Headers(new StringReader(Encoding.ASCII.GetString(ssdp.Receive(ref from))));
                    if (!headers[string.Empty].StartsWith("M-SEARCH") || !headers.ContainsKey("ST"))
                        continue;
                    lock (searchers)
                        if (!searchers.Contains(from))
                            searchers.Add(from);
                    string st = headers["ST"];
                    for (int i = 0; i < devices.Length; i++)
                        if (st == "ssdp:all" || st == "upnp:rootdevice" || st == devices[i][0] || st == devices[i][1])
                            Send(from, string.Format("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {0}/{1}/description.xml\r\nSERVER: UPnPDevice stand-in UPnP/1.0\r\nST: {2}\r\nUSN: {3}::upnp:rootdevice\r\n\r\n", BaseUrl, i, st, devices[i][0]));
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = http.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Answer(client); });
                }
            }
            catch (Exception)
            {
            }
        }

        private void Answer(TcpClient client)
        {
            string callback = null, sid = null;
            string[] device = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    Dictionary<string, string> headers = Headers(new StreamReader(stream, Encoding.ASCII));
                    string[] path = headers[string.Empty].Split(' ')[1].Split('/');
                    int index;
                    // Only description.xml and event are served, so the SCPD and control URLs in
                    // the description answer 404. The request method is not checked, and any
                    // request to event with CALLBACK gets a new subscription; there is no renewal
                    // or UNSUBSCRIBE.
                    string answer = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    if (path.Length == 3 && int.TryParse(path[1], out index) && index < devices.Length)
                    {
                        device = devices[index];
                        if (path[2] == "description.xml")
                        {
                            string description = Description(index);
                            answer = string.Format("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}", Encoding.UTF8.GetByteCount(description), description);
                        }
                        else if (path[2] == "event" && headers.TryGetValue("CALLBACK", out callback))
                        {
                            sid = "uuid:" + Guid.NewGuid();
                            answer = string.Format("HTTP/1.1 200 OK\r\nSID: {0}\r\nTIMEOUT: Second-1800\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", sid);
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    stream.Write(bytes, 0, bytes.Length);
                }
                if (sid != null)
                    Notify(callback.Trim('<', '>'), sid, device[5]);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The initial event of a subscription: the KO state variable.
        /// </summary>
        private static void Notify(string callback, string sid, string ko)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(callback);
            request.Method = "NOTIFY";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("NT", "upnp:event");
            request.Headers.Add("NTS", "upnp:propchange");
            request.Headers.Add("SID", sid);
            // Each subscription gets only this one event with SEQ 0, where a UPnP device sends
            // further events with rising SEQ.
            request.Headers.Add("SEQ", "0");
            byte[] body = Encoding.UTF8.GetBytes(string.Format("<?xml version=\"1.0\"?><e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\"><e:property><KO>{0}</KO></e:property></e:propertyset>", SecurityElement.Escape(ko)));
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            request.GetResponse().Close();
        }

        /// <summary>
        /// The presentation page (not served) is on the device's default HTTP port, so its URL has
        /// no port.
        /// </summary>
        private string Description(int index)
        {
            string[] device = devices[index].Select(field => SecurityElement.Escape(field)).ToArray();
            return string.Format(
                "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device>" +
                "<deviceType>{1}</deviceType><friendlyName>{2}</friendlyName><modelName>{3}</modelName><UDN>{0}</UDN><macAddress>{4}</macAddress>" +
                "<presentationURL>http://127.0.0.1/{5}/</presentationURL><serviceList><service><serviceType>urn:schemas-calravia-it:service:KO:1</serviceType>" +
                "<serviceId>urn:calravia-it:serviceId:KO</serviceId><SCPDURL>/{5}/scpd.xml</SCPDURL><controlURL>/{5}/control</controlURL><eventSubURL>/{5}/event</eventSubURL>" +
                "</service></serviceList></device></root>",
                device[0], device[1], device[2], device[3], device[4], index);
        }

        private static Dictionary<string, string> Headers(TextReader reader)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers[string.Empty] = reader.ReadLine() ?? string.Empty;
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                if (line.IndexOf(':') > 0)
                    headers[line.Substring(0, line.IndexOf(':')).Trim().ToUpperInvariant()] = line.Substring(line.IndexOf(':') + 1).Trim();
            return headers;
        }
    }
}
