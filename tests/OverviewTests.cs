/*
 * Tests the diagnose, fix and restore pass. It covers how NIC driver settings become a change
 * plan, how Fix backs up old values only once, and how Restore puts back only the chosen items. It
 * also checks that Diagnose gives the same result on parallel threads and how before/after change
 * text is worded. The tests write real registry keys under the current user and the local machine
 * and seed fake powercfg and boot data through Lab, resetting them at the start. Tests that share
 * this state can disturb each other.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace QualeTor.Tests
{
    public class OverviewTests
    {
        /// <summary>
        /// Holds HiberbootEnabled, which Fix clears and Restore sets back, and which the tests read
        /// directly.
        /// </summary>
        const string Power = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
        const string Scheme = "381b4222-f694-41f0-9685-ff5bb260df2e";

        /// <summary>
        /// Builds the driver's Ndi\Params key for one keyword: a ParamDesc label plus an enum
        /// subkey whose value names are the setting's values and whose data are their display
        /// texts. valueNames comes as value, text pairs, so an odd count would index past the end.
        /// </summary>
        static void Param(RegistryKey drv, string kw, string desc, params string[] valueNames)
        {
            using (var p = drv.CreateSubKey(@"Ndi\Params\" + kw))
            using (var e = p.CreateSubKey("enum"))
            {
                p.SetValue("ParamDesc", desc);
                for (int i = 0; i < valueNames.Length; i += 2) e.SetValue(valueNames[i], valueNames[i + 1]);
            }
        }

        [Fact]
        public void NicPlanTakesTheGoodValueByItsNameElseTheRowsValue()
        {
            // Deleting first keeps values from an earlier run out of the plan; false means no
            // error when the tree is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\QualeTorTests", false);
            using (var drv = Registry.CurrentUser.CreateSubKey(@"Software\QualeTorTests\0007"))
            {
                drv.SetValue("*EEE", "1"); drv.SetValue("PowerSavingMode", "1"); drv.SetValue("*SpeedDuplex", "0"); drv.SetValue("GigaLite", "1");
                Param(drv, "*EEE", "Energy Efficient Ethernet", "0", "Disabled", "1", "Enabled");
                Param(drv, "PowerSavingMode", "Power Saving Mode", "1", "On", "2", "Off");
                Param(drv, "*SpeedDuplex", "Speed & Duplex", "0", "Auto Negotiation", "1", "10 Mbps Half Duplex");
                // *SpeedDuplex is left out. *EEE wants its entry named Disabled (0) and
                // PowerSavingMode its entry named Off (2), labelled with ParamDesc and both texts.
                // GigaLite has no Params key, so its label uses the keyword and raw values 1 → 0.
                var plan = Core.NicPlan(drv).ToDictionary(c => c.Keyword);
                // An ordinal sort puts * before letters, so the expected order is fixed.
                Assert.Equal(new[] { "*EEE", "GigaLite", "PowerSavingMode" }, plan.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal("0", plan["*EEE"].Want);
                Assert.Equal("Power Saving Mode: On → Off", plan["PowerSavingMode"].Label);
                Assert.Equal("2", plan["PowerSavingMode"].Want);
                Assert.Equal("GigaLite: 1 → 0", plan["GigaLite"].Label);
            }
        }

        [Fact]
        public void FixBacksUpOnceAndRestorePutsBackOnlyTheTickedItems()
        {
            Lab.Reset();
            Lab.Write("powercfg/active", Scheme);
            Lab.Write("powercfg/" + Scheme + ".ac", "2");
            // The boot log has a type 0 entry followed by a later type 1 entry; Diagnose reports
            // the later type and takes LastCold from the type 0 entry.
            Lab.Write("boot-events", "2026-12-01T08:00:00.0000000Z 0\n2026-12-10T09:00:00.0000000Z 1");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\QualeTorValorant\Backup", false);
            using (var p = Registry.LocalMachine.CreateSubKey(Power)) p.SetValue("HiberbootEnabled", 1, RegistryValueKind.DWord);

            Diagnosis d = Core.Diagnose();
            Assert.True(d.FastStartupOn);
            Assert.Equal(2, d.AspmAc);
            Assert.Equal(1, d.BootType);
            // LastCold is compared in UTC, so the local time zone cannot change the result.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), d.LastCold.Value.ToUniversalTime());
            RestoreItem aspm = Assert.Single(d.Restore);   // Fast Startup on is the default; ASPM's default is Off
            // With no backup yet, the item offers the default value 0 rather than a saved one.
            Assert.True(aspm.Kind == 1 && aspm.Value == "0" && !aspm.FromBackup);

            Assert.False(Core.Fix(d));   // no driver key for this machine's adapter: nothing to restart
            // Fix set the AC value to 0 and turned HiberbootEnabled off.
            Assert.Equal("0", Lab.Read("powercfg/" + Scheme + ".ac"));
            using (var p = Registry.LocalMachine.OpenSubKey(Power)) Assert.Equal(0, p.GetValue("HiberbootEnabled"));
            // The AC value is changed to 1 before the second Fix, so the restore items show
            // whether the first backup's 2 survived.
            Lab.Write("powercfg/" + Scheme + ".ac", "1");
            Core.Fix(Core.Diagnose());   // a later fix keeps the first backup

            d = Core.Diagnose();
            Assert.Equal(2, d.Restore.Count);
            Assert.True(d.Restore.All(i => i.FromBackup));
            Assert.Equal("1", d.Restore.Single(i => i.Kind == 0).Value);
            Assert.Equal("2", d.Restore.Single(i => i.Kind == 1).Value);

            // Restoring only Fast Startup returns false and sets HiberbootEnabled back to 1; since
            // that matches its default, the next Diagnose lists only the backed-up AC item.
            Assert.False(Core.Restore(d.Restore.Where(i => i.Kind == 0)));
            using (var p = Registry.LocalMachine.OpenSubKey(Power)) Assert.Equal(1, p.GetValue("HiberbootEnabled"));
            RestoreItem left = Assert.Single(Core.Diagnose().Restore);
            Assert.True(left.Kind == 1 && left.FromBackup);
        }

        [Fact]
        public void DiagnosesOnTwoThreadsAtOnceListWhatOneAloneLists()
        {
            // A driver key whose NetCfgInstanceId matches the current adapter, with a backup for
            // two of its settings, gives Diagnose NIC items to list.
            const string Nic = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0007";
            Lab.Reset();
            Lab.Write("powercfg/active", Scheme);
            Lab.Write("powercfg/" + Scheme + ".ac", "2");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\QualeTorValorant\Backup", false);
            NetInfo net = Core.Net();
            // With no adapter found, the id is none, and the backup names below still match the
            // driver key.
            string id = net == null ? "none" : net.Name;
            using (var drv = Registry.LocalMachine.CreateSubKey(Nic))
            using (var bk = Registry.CurrentUser.CreateSubKey(@"Software\QualeTorValorant\Backup"))
            {
                drv.SetValue("NetCfgInstanceId", id); drv.SetValue("EnableGreenEthernet", "0"); drv.SetValue("WolShutdownLinkSpeed", "2");
                // Backup value names are Nic, then the adapter id, then the keyword.
                bk.SetValue("Nic " + id + " EnableGreenEthernet", "1"); bk.SetValue("Nic " + id + " WolShutdownLinkSpeed", "0");
            }
            try
            {
                // The single-thread count is the reference that every parallel run must match.
                int want = Core.Diagnose().Restore.Count;
                for (int i = 0; i < 20; i++)
                {
                    var counts = new int[2];
                    // An exception stores -1, so a crash on either thread fails the comparison
                    // instead of going unseen.
                    var threads = Enumerable.Range(0, 2).Select(j => new Thread(() => { try { counts[j] = Core.Diagnose().Restore.Count; } catch { counts[j] = -1; } })).ToList();
                    threads.ForEach(t => t.Start());
                    threads.ForEach(t => t.Join());
                    Assert.Equal(new[] { want, want }, counts);
                }
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Nic, false); }
        }

        [Fact]
        public void BeforeAfterChangeBelowTheNoiseReadsAsNoChange()
        {
            L.En = true;
            // Min and max equal the median, so the only difference between two stats is their
            // medians.
            Func<double, Stat> stat = m => new Stat { Median = m, Min = m, Max = m, Total = 10 };
            // A 2.9 ms rise is below the noise and reads as no change, a 5 ms drop prints with a
            // minus sign, and all probes lost gives a dash.
            Assert.Equal("no change", MainForm.Change(stat(30), stat(32.9)));
            Assert.Equal("−5 ms", MainForm.Change(stat(30), stat(25)));
            Assert.Equal("—", MainForm.Change(stat(30), new Stat { Lost = 10, Total = 10 }));
        }
    }
}
