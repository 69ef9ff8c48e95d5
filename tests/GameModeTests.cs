/*
 * Tests game detection and game mode. The first test fakes a cs2 process and checks that
 * GameList.Running finds it by process name. It then checks that disabling the id hides the game
 * and is saved as a string array under the user's registry key. The second test seeds service
 * states through Lab, stops services and suspends apps, then restarts and resumes only what those
 * calls returned.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace QualeTor.Tests
{
    public class GameModeTests
    {
        [Fact]
        public void TickedGameIsFoundByItsProcessNameAndUntickingItStopsDetection()
        {
            // Clear and save first, so a disabled list left by another run cannot hide the fake
            // game.
            GameList.Disabled.Clear();
            GameList.Save();
            using (var p = Lab.Fake("cs2"))
            {
                try
                {
                    RunningGame g = GameList.Running();
                    Assert.Equal("cs2", g.Def.Id);
                    Assert.Contains(p.Id, g.Pids);
                    Assert.EndsWith("/cs2", g.ExePath);

                    GameList.Disabled.Add("cs2");
                    GameList.Save();
                    // The process is still alive, but Running returns null once its only matching
                    // game is disabled.
                    Assert.Null(GameList.Running());
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\QualeTorValorant"))
                        Assert.Contains("cs2", (string[])k.GetValue("DisabledGames"));

                    // IsRunning on the earlier result turns false once that game's process has
                    // exited.
                    p.Kill(); p.WaitForExit();
                    Assert.False(GameList.IsRunning(g));
                }
                finally { if (!p.HasExited) p.Kill(); GameList.Disabled.Clear(); GameList.Save(); }
            }
        }

        [Fact]
        public void GameModePausesRunningServicesAndAppsAndBringsBackOnlyThose()
        {
            Lab.Reset();
            Lab.Write("services/wuauserv", "RUNNING");
            Lab.Write("services/UsoSvc", "STOPPED");
            Lab.Write("services/BITS", "RUNNING");
            using (var p = Lab.Fake("OneDrive"))
            {
                try
                {
                    var stopped = Core.StopServices();
                    // Only services found RUNNING come back, in the order checked; UsoSvc was
                    // already STOPPED, so it is left out and later stays stopped.
                    Assert.Equal(new[] { "wuauserv", "BITS" }, stopped);
                    Assert.Equal("STOPPED", Lab.Read("services/BITS"));
                    var apps = Core.SuspendApps();
                    Assert.Equal("OneDrive", apps[p.Id]);
                    // The fake process must report state 'T' after SuspendApps and any other state
                    // after ResumeApps.
                    Assert.Equal('T', Lab.State(p.Id));

                    Core.StartServices(stopped);
                    Core.ResumeApps(apps.Keys);
                    Assert.Equal(new[] { "RUNNING", "STOPPED", "RUNNING" }, new[] { "wuauserv", "UsoSvc", "BITS" }.Select(s => Lab.Read("services/" + s)));
                    Assert.NotEqual('T', Lab.State(p.Id));
                }
                finally { p.Kill(); }
            }
        }
    }
}
