/*
 * Drives the running program through its two loopback bridges, with port 9000 answering as COMMAND
 * and 9001 as MONITOR. Page sends the XML commands and reads the NUL-ended replies. The ordinal
 * collection orderer sorts "Program" before "Z start and QUIT", so BridgeTests runs while the
 * program is up and StartTests ends it with QUIT last.
 */
using System.Net.Sockets;
using System.Threading;
using Brarito.CalraVia.Common.Logger;
using Brarito.VirtualConfigurator;
using Xunit;

namespace Tests
{
    [Collection("Z start and QUIT")]
    public class StartTests
    {
        [Fact]
        public void MainStartsBothBridgesAndQuitEndsTheProgram()
        {
            using (Page cmd = new Page(9000))
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='WELCOME'/>"));
            using (Page mon = new Page(9001))
                Assert.Equal("<root op='WELCOME' sk='MONITOR' status='OK'/>", mon.Ask("<root op='WELCOME'/>"));
            using (Page cmd = new Page(9000))
                Assert.Equal("<root op='QUIT' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='QUIT'/>"));

            // Join returns false if Main's UI thread is still running after 60 seconds, so QUIT
            // must end the program within that time.
            Assert.True(TheProgram.UiThread.Join(60000));
            Assert.False(Log.IsOpened);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9000));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9001));
        }
    }

    [Collection("Program")]
    public class BridgeTests
    {
        [Fact]
        public void CommandsInOneReadAndTheNewerPageAreServed()
        {
            // Asking for two replies makes Read wait for two NUL terminators; it drops the last
            // one and turns the one between them into a newline.
            using (Page cmd = new Page(9000))
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK'/>\n<root op='LOG' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='WELCOME'/><root op='LOG'><param name='applicationName'>page.js</param><param name='function'>init</param><param name='message'>two in one</param><param name='data'> </param></root>", 2));

            // The newer page takes the bridge over: the older one is closed, so its command gets
            // no answer and none reaches the newer page.
            Page first = new Page(9000);
            using (Page second = new Page(9000))
            {
                Thread.Sleep(300);
                // With a 1000 ms timeout, Read returns an empty string whether the closed
                // connection yields zero bytes or the receive times out.
                Assert.Equal("", first.Ask("<root op='NETWORK'/>", 1, 1000));
                first.Dispose();
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK'/>", second.Ask("<root op='WELCOME'/>", 1, 5000));
            }
        }

        [Fact]
        public void ListenerOnATakenPortStopsAndAnyTcpPortIsRead()
        {
            TcpListener taken = new TcpListener(System.Net.IPAddress.Loopback, 19200);
            taken.Start();
            Server server = new Server(19200);
            // StartListen reports success on the taken port; the failure shows only a second
            // later, when IsListening has turned false.
            Assert.True(server.StartListen());
            Thread.Sleep(1000);
            Assert.False(server.IsListening);
            server.Close();
            taken.Stop();
            Assert.Equal(40000, AppSettingsManager.ReadNumericAppSetting("NoSuchKey", "40000"));
        }
    }
}
