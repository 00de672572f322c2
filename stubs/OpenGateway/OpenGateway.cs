// Stand-in for the OPEN-protocol gateway, the device that commands the home's bus. It is not
// rebuilt: it plays the session handshake (ACK, *99*0## or *99*1##, nonce, password answer
// checked with the project's own Crypt) and, in a command session, answers each frame with ACK
// and passes it on to every open monitor session.
// Start: mono OpenGateway.exe <password> [port]   (port 20002 by default, 127.0.0.1 only);
// Enter, the end of its input or Ctrl+C stops it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brarito.VirtualConfigurator;

namespace OpenGateway
{
    public class Gateway
    {
        private readonly long password;
        private readonly TcpListener listener;
        private readonly List<NetworkStream> monitors = new List<NetworkStream>();
        private readonly Random random = new Random();

        public Gateway(long password, int port)
        {
            this.password = password;
            // This stub accepts connections on the loopback address only, while a real gateway is
            // reached over the network.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            Gateway gateway = new Gateway(long.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 20002);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            gateway.Start();
            Console.WriteLine("OPEN gateway stand-in on 127.0.0.1:{0}; Enter, end of input or Ctrl+C stops it", ((IPEndPoint)gateway.listener.LocalEndpoint).Port);
            stop.WaitOne();
            gateway.Stop();
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Session(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            string nonce = null;
            bool monitor = false, open = false;
            StringBuilder buffer = new StringBuilder();
            byte[] data = new byte[4096];
            try
            {
                Send(stream, OpenCmd.ACK);
                int read;
                while ((read = stream.Read(data, 0, data.Length)) > 0)
                {
                    buffer.Append(Encoding.ASCII.GetString(data, 0, read));
                    string text = buffer.ToString();
                    int end;
                    while ((end = text.IndexOf("##")) >= 0)
                    {
                        string frame = text.Substring(0, end + 2);
                        text = text.Substring(end + 2);
                        if (!frame.StartsWith("*"))
                            Send(stream, OpenCmd.NACK);
                        else if (open && !monitor && frame != OpenCmd.ACK)
                        {
                            // Any command frame is acknowledged whatever it says and acts on no
                            // bus; its only effect here is the copy sent to each open monitor
                            // session, whereas a real gateway carries the command out on its bus.
                            Send(stream, OpenCmd.ACK);
                            lock (monitors)
                                foreach (NetworkStream watcher in monitors.ToArray())
                                    Send(watcher, frame);
                        }
                        else if (!open && nonce == null && (frame == OpenCmd.ID_SEQ_START_SESSION_CMD || frame == OpenCmd.ID_SEQ_START_SESSION_MON))
                        {
                            monitor = frame == OpenCmd.ID_SEQ_START_SESSION_MON;
                            lock (random)
                                nonce = random.Next(1, int.MaxValue).ToString();
                            Send(stream, OpenCmd.ID_SEQ2(nonce));
                        }
                        else if (!open && nonce != null)
                        {
                            if (frame != OpenCmd.ID_SEQ2(Crypt.ApplicaAlgoritmo(password, nonce)))
                            {
                                Send(stream, OpenCmd.NACK);
                                return;
                            }
                            open = true;
                            Send(stream, OpenCmd.ACK);
                            if (monitor)
                                lock (monitors)
                                    monitors.Add(stream);
                        }
                        else if (frame != OpenCmd.ACK)
                            Send(stream, OpenCmd.NACK);
                    }
                    buffer = new StringBuilder(text);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (monitors)
                    monitors.Remove(stream);
                client.Close();
            }
        }

        private static void Send(NetworkStream stream, string frame)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(frame);
            try
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
            }
        }
    }
}
