using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brarito.VirtualConfigurator;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.ByName", "Tests")]

namespace Tests
{
    /// <summary>
    /// The program as its Main starts it (with /LOG), once for all tests, on its own UI thread;
    /// the collection that ends it with QUIT runs last.
    /// </summary>
    public static class TheProgram
    {
        public static Thread UiThread;

        public static void Start()
        {
            lock (typeof(TheProgram))
            {
                if (UiThread != null)
                    return;
                UiThread = new Thread(() => typeof(OC4UI).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/LOG" } }));
                UiThread.SetApartmentState(ApartmentState.STA);
                UiThread.IsBackground = true;
                UiThread.Start();
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 9001).Close();
                        return;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Plays the web page: sends a command on a bridge and reads the NUL-ended replies.
    /// </summary>
    public class Page : IDisposable
    {
        private readonly TcpClient client;

        public Page(int port)
        {
            TheProgram.Start();
            client = new TcpClient("127.0.0.1", port);
        }

        public string Ask(string command, int replies = 1, int timeout = 20000)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            client.GetStream().Write(bytes, 0, bytes.Length);
            return Read(replies, timeout);
        }

        public string Read(int replies = 1, int timeout = 20000)
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[65536];
            client.ReceiveTimeout = timeout;
            try
            {
                while (received.Count(b => b == 0) < replies)
                {
                    int count = client.GetStream().Read(buffer, 0, buffer.Length);
                    if (count == 0)
                        break;
                    received.AddRange(buffer.Take(count));
                }
            }
            catch (System.IO.IOException)
            {
            }
            return Encoding.UTF8.GetString(received.ToArray()).TrimEnd('\0').Replace('\0', '\n');
        }

        /// <summary>
        /// The bridge notices the close a moment later; waiting keeps that notice off the next
        /// page's connection.
        /// </summary>
        public void Dispose()
        {
            client.Close();
            Thread.Sleep(500);
        }
    }

    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
        }
    }
}
