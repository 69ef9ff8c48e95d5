/*
 * Tests the network probes: echo and TCP-connect timing on loopback, the before/after Measure
 * routine, and how a game server target is built. Each test starts and stops its own listener, so
 * a refused connect can be checked right after a successful one.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace QualeTor.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void PingAndTcpConnectAnswerOnLoopbackAndTcpGivesNullWhenRefused()
        {
            using (var ping = new Ping()) Assert.NotNull(Core.PingMs(ping, IPAddress.Loopback, 1000));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            Assert.NotNull(Core.TcpMs(IPAddress.Loopback, 1000, port));
            l.Stop();
            // Once the listener stops, the connect is refused and TcpMs returns null rather than a
            // time.
            Assert.Null(Core.TcpMs(IPAddress.Loopback, 1000, port));
        }

        [Fact]
        public void BeforeAfterMeasuresByTcpConnectToPort443NotByEcho()
        {
            var t = new Target { Name = "lo", Ip = IPAddress.Loopback };
            // Measure probes port 443, so the listener needs that fixed port rather than port 0.
            var l = new TcpListener(IPAddress.Loopback, 443);
            l.Start();
            Stat s = Core.Measure(t);
            l.Stop();
            // With the listener up, all Config.Samples probes answer, so none are lost and min ≤
            // median ≤ max holds.
            Assert.True(s.Lost == 0 && s.Total == Config.Samples && s.Min <= s.Median && s.Median <= s.Max);
            s = Core.Measure(t);   // loopback still answers echo, but nothing listens on 443
            Assert.Equal(s.Total, s.Lost);
        }

        [Fact]
        public void GameServerThatAnswersPingIsMeasuredDirectlyWithNoIspHopOnLoopback()
        {
            ServerTarget t = ServerTarget.Game(IPAddress.Loopback);
            // Loopback answers ping, so the target probes the address itself, not over TCP and not
            // through an ISP hop, and FindIspHop finds no hop.
            Assert.True(t.IsGame && !t.Tcp && !t.ViaHop);
            Assert.Equal(IPAddress.Loopback, t.Ip);
            Assert.Null(Core.FindIspHop(IPAddress.Loopback, null));
        }
    }
}
