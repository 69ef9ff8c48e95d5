/*
 * Tests the live chart session and what it exports: a GameSession probing a local TCP listener,
 * the CSV that MainForm builds from samples, and the end-of-game advice. The first test ticks
 * against a listener and then stops it, so the later ticks fail. The other two build samples or
 * spike counts by hand and check only the text that MainForm.Csv and MainForm.Advice return.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QualeTor.Tests
{
    public class ChartTests
    {
        [Fact]
        public void ServerLostWhileTheModemAnswersIsOneSpikeOnTheRoute()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint, so the
            // test never clashes with a port already in use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            var s = new GameSession(IPAddress.Loopback, new ServerTarget { Name = "Lab", Ip = IPAddress.Loopback, Tcp = true, Port = port });
            // Ten answered ticks come before the loss, and each must carry a server time.
            for (int i = 0; i < 10; i++) Assert.NotNull(s.Tick().Srv);
            l.Stop();
            // After Stop the connect is refused. The first failed tick opens a spike with cause 2
            // and the second continues it with cause -1, so Spikes counts one event at index 2
            // while SrvLost counts both ticks.
            Sample a = s.Tick(), b = s.Tick();
            Assert.True(a.Spike && b.Spike);
            Assert.Equal(2, a.NewSpikeCause);
            Assert.Equal(-1, b.NewSpikeCause);
            Assert.Equal(new[] { 0, 0, 1 }, s.Spikes);
            Assert.Equal(2, s.SrvLost);
        }

        [Fact]
        public void CsvHasARowPerSampleInTheInvariantCultureWithTheSpikesCause()
        {
            L.En = false;   // vi-VN writes 1,5: the CSV must not
            var t0 = new DateTime(2026, 1, 2, 3, 4, 5);
            string csv = MainForm.Csv(new[]
            {
                new Sample { Time = t0, Label = "Singapore", ServerName = "Singapore", Modem = 1.5, Srv = 20.25, Baseline = 19 },
                new Sample { Time = t0.AddSeconds(1), Label = "Singapore", ServerName = "Singapore", Modem = 1.5, Baseline = 19, Spike = true, NewSpikeCause = 1 },
                new Sample { Time = t0.AddSeconds(2), Label = "Singapore", ServerName = "Singapore", Baseline = 19, Spike = true },
            });
            // Splitting on CRLF with empty entries removed gives a header row plus one row per
            // sample, hence 4; the third sample, two seconds after t0, lands in rows[3].
            string[] rows = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, rows.Length);
            // Doubles print with a dot, absent values become empty fields, and a row with no spike
            // ends in 0 and an empty cause.
            Assert.Equal("2026-01-02 03:04:05,\"Singapore\",\"Singapore\",1.5,,20.25,19,0,", rows[1]);
            Assert.Equal("2026-01-02 03:04:07,\"Singapore\",\"Singapore\",,,,19,1,\"" + GameSession.CauseShort(1) + "\"", rows[3]);
        }

        [Fact]
        public void AdviceAtTheEndOfAGameIsForTheCauseWithMostSpikes()
        {
            var s = new GameSession(IPAddress.Loopback, null);
            var g = new RunningGame { Def = GameList.Presets[2] };
            // With every spike count at zero, cause 0's advice must not appear; after Spikes is
            // set so that cause 1 has 3 against cause 0's 1, cause 1's advice must appear.
            Assert.DoesNotContain(GameSession.Advice(0), MainForm.Advice(s, g));
            s.Spikes[0] = 1; s.Spikes[1] = 3;
            Assert.Contains(GameSession.Advice(1), MainForm.Advice(s, g));
        }
    }
}
