// Stand-in for UPNPLib, the Windows UPnP control-point COM library (upnp.dll), which does not
// exist off Windows. Only the members the project calls are here, and they do the network work:
// an SSDP M-SEARCH, the device descriptions, GENA event subscriptions and ssdp:byebye.
// Setting: UPNPLIB_SSDP_ENDPOINT (host:port, default 239.255.255.250:1900) is where the search
// goes; runs and tests point it at 127.0.0.1. UPNPLIB_SEARCH_MS is the search window (3000).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace UPNPLib
{
    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, IUPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPServiceCallback
    {
        void StateVariableChanged(IUPnPService pus, string pcwszStateVarName, object vaValue);
        void ServiceInstanceDied(IUPnPService pus);
    }

    public interface IUPnPDevice
    {
        string UniqueDeviceName { get; }
        string FriendlyName { get; }
        string ModelName { get; }
        string PresentationURL { get; }
        IUPnPServices Services { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    public interface IUPnPServices : IEnumerable
    {
    }

    public interface IUPnPService
    {
        string Id { get; }
        void AddCallback(object pUnkCallback);
    }

    /// <summary>
    /// Asynchronous finder: each search runs on its own background thread and keeps listening
    /// for ssdp:byebye after SearchComplete.
    /// </summary>
    public class UPnPDeviceFinderClass
    {
        private readonly Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>> finds = new Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>>();

        public int CreateAsyncFind(string bstrTypeURI, uint dwFlags, object pUnkDeviceFinderCallback)
        {
            lock (finds)
            {
                int id = finds.Count + 1;
                finds[id] = new KeyValuePair<string, IUPnPDeviceFinderCallback>(bstrTypeURI, (IUPnPDeviceFinderCallback)pUnkDeviceFinderCallback);
                return id;
            }
        }

        public void StartAsyncFind(int lFindData)
        {
            KeyValuePair<string, IUPnPDeviceFinderCallback> find;
            lock (finds)
                find = finds[lFindData];
            new Thread(() => Dispatch(() => Search(lFindData, find.Key, find.Value))) { IsBackground = true }.Start();
        }

        private static void Search(int id, string typeUri, IUPnPDeviceFinderCallback callback)
        {
            string[] endpoint = (Environment.GetEnvironmentVariable("UPNPLIB_SSDP_ENDPOINT") ?? "239.255.255.250:1900").Split(':');
            int window = int.Parse(Environment.GetEnvironmentVariable("UPNPLIB_SEARCH_MS") ?? "3000");
            IPEndPoint ssdp = new IPEndPoint(IPAddress.Parse(endpoint[0]), int.Parse(endpoint[1]));
            Dictionary<string, Device> found = new Dictionary<string, Device>();
            // The socket joins no multicast group, so only datagrams sent to its own port arrive,
            // search answers and byebye alike; the Windows library also hears the announcements
            // that devices multicast.
            using (UdpClient udp = new UdpClient(0))
            {
                byte[] request = Encoding.ASCII.GetBytes(string.Format("M-SEARCH * HTTP/1.1\r\nHOST: {0}\r\nMAN: \"ssdp:discover\"\r\nMX: {1}\r\nST: {2}\r\n\r\n", ssdp, Math.Max(1, window / 1000), typeUri));
                udp.Send(request, request.Length, ssdp);
                DateTime end = DateTime.Now.AddMilliseconds(window);
                bool complete = false;
                while (true)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    // Answers that came inside the window are read before the search completes.
                    if (!complete && left <= 0 && udp.Available == 0)
                    {
                        complete = true;
                        Dispatch(() => callback.SearchComplete(id));
                    }
                    udp.Client.ReceiveTimeout = complete ? 0 : Math.Max(1, left);
                    Dictionary<string, string> headers;
                    try
                    {
                        IPEndPoint from = null;
                        headers = Headers(new StringReader(Encoding.ASCII.GetString(udp.Receive(ref from))));
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    string usn = headers.ContainsKey("USN") ? headers["USN"] : string.Empty;
                    string udn = usn.Contains("::") ? usn.Substring(0, usn.IndexOf("::")) : usn;
                    Device device;
                    // A device leaves only on ssdp:byebye; the max-age of its advertisement is not
                    // tracked, while the Windows library also drops a device whose advertisement
                    // expires.
                    if (headers.ContainsKey("NTS") && headers["NTS"] == "ssdp:byebye")
                    {
                        if (found.TryGetValue(udn, out device))
                        {
                            found.Remove(udn);
                            Dispatch(() => callback.DeviceRemoved(id, udn));
                            foreach (Service service in device.Services)
                                service.Died();
                        }
                    }
                    else if (headers.ContainsKey("LOCATION") && !found.ContainsKey(udn))
                    {
                        try
                        {
                            device = new Device(headers["LOCATION"]);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        found[device.UniqueDeviceName] = device;
                        Dispatch(() => callback.DeviceAdded(id, device));
                    }
                }
            }
        }

        /// <summary>
        /// Reads an SSDP or HTTP message head up to the empty line: header names in upper case, the
        /// first line under the empty name.
        /// </summary>
        internal static Dictionary<string, string> Headers(TextReader reader)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers[string.Empty] = reader.ReadLine() ?? string.Empty;
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim().ToUpperInvariant()] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }

        /// <summary>
        /// A callback's exception stays with the callback, as with the COM library.
        /// </summary>
        internal static void Dispatch(Action call)
        {
            try
            {
                call();
            }
            catch (Exception)
            {
            }
        }
    }

    internal class Device : IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        private readonly string documentUrl;
        private readonly Services services = new Services();

        public Device(string documentUrl)
        {
            this.documentUrl = documentUrl;
            XmlDocument description = new XmlDocument();
            using (WebClient client = new WebClient())
                description.LoadXml(client.DownloadString(documentUrl));
            XmlNamespaceManager names = new XmlNamespaceManager(description.NameTable);
            names.AddNamespace("d", "urn:schemas-upnp-org:device-1-0");
            // Only the root device is read; devices nested in its deviceList are not reported,
            // while the Windows library exposes them as children of the root.
            XmlNode device = description.SelectSingleNode("/d:root/d:device", names);
            UniqueDeviceName = Text(device, "d:UDN", names);
            FriendlyName = Text(device, "d:friendlyName", names);
            ModelName = Text(device, "d:modelName", names);
            PresentationURL = Text(device, "d:presentationURL", names);
            foreach (XmlNode service in device.SelectNodes("d:serviceList/d:service", names))
                services.Add(new Service(Text(service, "d:serviceId", names), new Uri(new Uri(documentUrl), Text(service, "d:eventSubURL", names))));
        }

        private static string Text(XmlNode node, string path, XmlNamespaceManager names)
        {
            XmlNode found = node.SelectSingleNode(path, names);
            return found == null ? null : found.InnerText.Trim();
        }

        public string UniqueDeviceName { get; private set; }
        public string FriendlyName { get; private set; }
        public string ModelName { get; private set; }
        public string PresentationURL { get; private set; }
        public IUPnPServices Services { get { return services; } }

        public string GetDocumentURL()
        {
            return documentUrl;
        }
    }

    internal class Services : List<Service>, IUPnPServices
    {
    }

    /// <summary>
    /// A service of a found device. AddCallback subscribes to its events; every property of each
    /// NOTIFY, the first one included, reaches the callbacks. The first subscription returns once
    /// the initial NOTIFY has reached them (at most 5 s), so a search completes with its state.
    /// </summary>
    internal class Service : IUPnPService
    {
        internal readonly ManualResetEvent InitialEvent = new ManualResetEvent(false);
        private readonly Uri eventUrl;
        private readonly List<IUPnPServiceCallback> callbacks = new List<IUPnPServiceCallback>();

        public Service(string id, Uri eventUrl)
        {
            Id = id;
            this.eventUrl = eventUrl;
        }

        public string Id { get; private set; }

        public void AddCallback(object pUnkCallback)
        {
            bool first;
            lock (callbacks)
            {
                callbacks.Add((IUPnPServiceCallback)pUnkCallback);
                first = callbacks.Count == 1;
            }
            if (first)
                EventListener.Subscribe(this, eventUrl);
        }

        /// <summary>
        /// Values reach the callbacks as the element's text, always a string; the Windows library
        /// hands over a VARIANT converted to the variable's declared data type.
        /// </summary>
        public void Changed(string name, string value)
        {
            foreach (IUPnPServiceCallback callback in Callbacks())
                UPnPDeviceFinderClass.Dispatch(() => callback.StateVariableChanged(this, name, value));
        }

        public void Died()
        {
            foreach (IUPnPServiceCallback callback in Callbacks())
                UPnPDeviceFinderClass.Dispatch(() => callback.ServiceInstanceDied(this));
        }

        private IUPnPServiceCallback[] Callbacks()
        {
            lock (callbacks)
                return callbacks.ToArray();
        }
    }

    /// <summary>
    /// One loopback HTTP listener per process that takes the GENA NOTIFY messages of every
    /// subscription; each subscription has its own callback path.
    /// </summary>
    internal static class EventListener
    {
        private static readonly Dictionary<string, Service> subscriptions = new Dictionary<string, Service>();
        private static TcpListener listener;

        public static void Subscribe(Service service, Uri eventUrl)
        {
            string path = "/" + Guid.NewGuid().ToString("N");
            lock (subscriptions)
            {
                if (listener == null)
                {
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    new Thread(Accept) { IsBackground = true }.Start();
                }
                subscriptions[path] = service;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(eventUrl);
            request.Method = "SUBSCRIBE";
            // The callback address is loopback, so only a device on this machine can deliver
            // events; the Windows library gives one of the host's network addresses.
            request.Headers.Add("CALLBACK", string.Format("<http://127.0.0.1:{0}{1}>", ((IPEndPoint)listener.LocalEndpoint).Port, path));
            request.Headers.Add("NT", "upnp:event");
            // The subscription is never renewed here, so events stop once the device lets it lapse
            // after the granted time; the Windows library renews its subscriptions by itself.
            request.Headers.Add("TIMEOUT", "Second-1800");
            request.GetResponse().Close();
            service.InitialEvent.WaitOne(5000);
        }

        private static void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { UPnPDeviceFinderClass.Dispatch(() => Receive(client)); });
            }
        }

        private static void Receive(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                Dictionary<string, string> headers = UPnPDeviceFinderClass.Headers(reader);
                string[] requestLine = headers[string.Empty].Split(' ');
                char[] body = new char[headers.ContainsKey("CONTENT-LENGTH") ? int.Parse(headers["CONTENT-LENGTH"]) : 0];
                int read = 0;
                while (read < body.Length)
                {
                    int count = reader.Read(body, read, body.Length - read);
                    if (count <= 0)
                        break;
                    read += count;
                }
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
                Service service;
                lock (subscriptions)
                    subscriptions.TryGetValue(requestLine.Length > 1 ? requestLine[1] : string.Empty, out service);
                if (service == null || read == 0)
                    return;
                XmlDocument propertySet = new XmlDocument();
                propertySet.LoadXml(new string(body, 0, read));
                foreach (XmlNode property in propertySet.DocumentElement.ChildNodes)
                    foreach (XmlNode variable in property.ChildNodes)
                        if (variable.NodeType == XmlNodeType.Element)
                            service.Changed(variable.LocalName, variable.InnerText);
                service.InitialEvent.Set();
            }
        }
    }
}
