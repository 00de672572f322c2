using System.Net.Sockets;
using Brarito.CalraVia.Common.Logger;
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

            Assert.True(TheProgram.UiThread.Join(60000));
            Assert.False(Log.IsOpened);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9000));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9001));
        }
    }
}
