/*
 * Drives login, SENDOPEN and logout through Page connections on port 9000, answered as COMMAND,
 * and 9001, answered as MONITOR. The Gateway class from the assembly aliased gateway serves a
 * normal session. FakeGateway plays the gateway's side of the handshake itself, so a test can
 * split a frame or drop the connection. The last test checks OpenCmd and Crypt on fixed values.
 */
extern alias gateway;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brarito.VirtualConfigurator;
using gateway::OpenGateway;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sharing the Program collection with the other classes that open Page on port 9000 makes
    /// xUnit run them one at a time.
    /// </summary>
    [Collection("Program")]
    public class OpenSessionTests
    {
        private const string Login = "<root op='LOGIN'><param name='IP'>127.0.0.1</param><param name='pwdOpen'>{0}</param></root>";
        private const string SendOpen = "<root op='SENDOPEN'>*1*1*11##</root>";

        [Fact]
        public void LoginSendOpenAndLogoutOnBothBridges()
        {
            // 12345 is the password the logins below succeed with; 999 is refused in the next
            // test.
            Gateway gateway = new Gateway(12345, 20002);
            gateway.Start();
            try
            {
                using (Page cmd = new Page(9000))
                using (Page mon = new Page(9001))
                {
                    Assert.Equal("<root op='LOGIN' sk='MONITOR' status='OK'/>", mon.Ask(string.Format(Login, 12345)));
                    Assert.Equal("<root op='LOGIN' sk='COMMAND' status='OK'/>", cmd.Ask(string.Format(Login, 12345)));
                    // SENDOPEN on the command side is answered with the acknowledgement *#*1##,
                    // and the sent frame reaches the monitor as LOADOPEN.
                    Assert.Equal("<root op='LOADOPEN' sk='COMMAND' status='OK'>*#*1##</root>", cmd.Ask(SendOpen));
                    Assert.Equal("<root op='LOADOPEN' sk='MONITOR' status='OK'>*1*1*11##</root>", mon.Read());
                    Assert.Equal("<root op='LOGOUT' sk='MONITOR' status='OK'/>", mon.Ask("<root op='LOGOUT'/>"));
                    Assert.Equal("<root op='LOGOUT' sk='COMMAND' status='OK'/>", cmd.Ask("<root op='LOGOUT'/>"));
                    // Once logged out, a second logout and a SENDOPEN both answer KO.
                    Assert.Equal("<root op='LOGOUT' sk='COMMAND' status='KO'>Impossibile effettuare logout senza una connessione attiva.</root>", cmd.Ask("<root op='LOGOUT'/>"));
                    Assert.Equal("<root op='SENDOPEN' sk='COMMAND' status='KO'>Connessione con il server web non attiva</root>", cmd.Ask(SendOpen));
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void WrongOrNonNumericPasswordIsRefused()
        {
            Gateway gateway = new Gateway(12345, 20002);
            gateway.Start();
            try
            {
                using (Page cmd = new Page(9000))
                {
                    Assert.Equal("<root op='LOGIN' sk='COMMAND' status='KO'>Password di connessione non riconosciuta</root>", cmd.Ask(string.Format(Login, 999)));
                    // A non-numeric password is refused too; only the start of the reply is fixed.
                    Assert.StartsWith("<root op='LOGIN' sk='COMMAND' status='KO'>", cmd.Ask(string.Format(Login, "abc")));
                    cmd.Ask("<root op='LOGOUT'/>");
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void FrameInTwoPiecesReachesThePageJoined()
        {
            using (FakeGateway fake = new FakeGateway())
            using (Page cmd = new Page(9000))
            {
                // After the handshake for password 5, the fake side sends one frame in two writes
                // half a second apart and holds the connection a second more. The page must get
                // one LOADOPEN with the frame joined.
                Thread session = new Thread(() =>
                {
                    using (TcpClient bridge = FakeGateway.Handshake(fake, 5))
                    {
                        Thread.Sleep(500);
                        FakeGateway.Send(bridge, "*1*1");
                        Thread.Sleep(500);
                        FakeGateway.Send(bridge, "*11##");
                        Thread.Sleep(1000);
                    }
                });
                session.Start();
                Assert.Equal("<root op='LOGIN' sk='COMMAND' status='OK'/>", cmd.Ask(string.Format(Login, 5)));
                Assert.Equal("<root op='LOADOPEN' sk='COMMAND' status='OK'>*1*1*11##</root>", cmd.Read());
                session.Join();
                cmd.Ask("<root op='LOGOUT'/>");
            }
        }

        [Fact]
        public void LostGatewayGivesNetworkKO()
        {
            using (FakeGateway fake = new FakeGateway())
            using (Page cmd = new Page(9000))
            {
                Thread session = new Thread(() =>
                {
                    // Here the fake side closes half a second after the handshake.
                    using (TcpClient bridge = FakeGateway.Handshake(fake, 5))
                        Thread.Sleep(500);
                });
                session.Start();
                Assert.Equal("<root op='LOGIN' sk='COMMAND' status='OK'/>", cmd.Ask(string.Format(Login, 5)));
                session.Join();
                // The pending read sees the gateway close the connection.
                Assert.StartsWith("<root op='NETWORK' sk='COMMAND' status='KO'>Connessione chiusa dal server</root>", cmd.Read(1, 60000));
                cmd.Ask("<root op='LOGOUT'/>");
            }
        }

        [Fact]
        public void HandshakeRulesOfOpenCmdAndCrypt()
        {
            // Only the *#digits## form passes: *#0##, a single closing #, a leading #* and the ACK
            // are refused.
            Assert.True(OpenCmd.IsID_SEQ1("*#1234##"));
            Assert.False(OpenCmd.IsID_SEQ1("*#0##"));
            Assert.False(OpenCmd.IsID_SEQ1("*#1#"));
            Assert.False(OpenCmd.IsID_SEQ1("#*12##"));
            Assert.False(OpenCmd.IsID_SEQ1(OpenCmd.ACK));
            Assert.Equal("1234", OpenCmd.ExtractDigitsFromSeq1("*#1234##"));
            Assert.Equal("*#42##", OpenCmd.ID_SEQ2(42));

            // The result is a 32-bit unsigned value, as 0xFFFFFFFE shows. Eight 2s give back the
            // input, and an empty digit string gives 0 for any input.
            Assert.Equal(0x11442233, Crypt.ApplicaAlgoritmo(0x44332211, "7"));
            Assert.Equal(0x22113344, Crypt.ApplicaAlgoritmo(0x44332211, "8"));
            Assert.Equal(3, Crypt.ApplicaAlgoritmo(0x80000001, "4"));
            Assert.Equal(1, Crypt.ApplicaAlgoritmo(0x80, "1"));
            Assert.Equal(0xFFFFFFFE, Crypt.ApplicaAlgoritmo(1, "9"));
            Assert.Equal(0x12345678, Crypt.ApplicaAlgoritmo(0x12345678, "22222222"));
            Assert.Equal(0, Crypt.ApplicaAlgoritmo(12345, ""));
        }
    }

    /// <summary>
    /// A gateway played by the test itself, for what the stand-in does not do: split frames and
    /// a dropped connection.
    /// </summary>
    public class FakeGateway : TcpListener, IDisposable
    {
        /// <summary>
        /// Listens from construction on loopback port 20002, where the program's bridge connects in
        /// these tests.
        /// </summary>
        public FakeGateway()
            : base(IPAddress.Loopback, 20002)
        {
            Start();
        }

        /// <summary>
        /// Sends ACK, reads the bridge's reply without checking it, sends the challenge *#123##,
        /// requires ID_SEQ2 of Crypt on the password and "123", then sends ACK. The client stays
        /// open for the caller to dispose.
        /// </summary>
        public static TcpClient Handshake(TcpListener listener, long password)
        {
            TcpClient bridge = listener.AcceptTcpClient();
            Send(bridge, OpenCmd.ACK);
            Receive(bridge);
            Send(bridge, "*#123##");
            Assert.Equal(OpenCmd.ID_SEQ2(Crypt.ApplicaAlgoritmo(password, "123")), Receive(bridge));
            Send(bridge, OpenCmd.ACK);
            return bridge;
        }

        public static void Send(TcpClient client, string text)
        {
            // Writing text.Length bytes matches ASCII, one byte per character.
            client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        private static string Receive(TcpClient client)
        {
            byte[] buffer = new byte[256];
            // Takes what a single Read returns, up to 256 bytes.
            return Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
        }

        public void Dispose()
        {
            // Stopping frees port 20002 for the next test.
            Stop();
        }
    }
}
