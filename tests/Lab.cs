using System;
using System.Diagnostics;
using System.IO;

namespace QualeTor.Tests
{
    /// <summary>State of the stand-ins in stubs/bin (powercfg, sc, wevtutil), which the tests put on PATH.</summary>
    static class Lab
    {
        public static readonly string Dir = Environment.GetEnvironmentVariable("QUALETOR_LAB") ?? "/tmp/qualetor-tests/lab";

        public static void Reset()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Path.Combine(Dir, "powercfg"));
            Directory.CreateDirectory(Path.Combine(Dir, "services"));
            Environment.SetEnvironmentVariable("QUALETOR_LAB", Dir);
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        }

        public static void Write(string file, string text) { File.WriteAllText(Path.Combine(Dir, file), text + "\n"); }
        public static string Read(string file) { return File.ReadAllText(Path.Combine(Dir, file)).Trim(); }

        /// <summary>A copy of sleep under the given name, so its process has that name.</summary>
        public static Process Fake(string name)
        {
            string exe = Path.Combine(Path.GetTempPath(), "qualetor-tests-" + name, name);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy("/bin/sleep", exe, true);
            Process p = Process.Start(exe, "60");
            // Start returns before the child has exec'd; until then /proc/PID/cmdline is the test host's.
            while (!p.HasExited && !File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(exe)) System.Threading.Thread.Sleep(5);
            return p;
        }

        /// <summary>The state letter of /proc/PID/stat (T = stopped).</summary>
        public static char State(int pid)
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            return stat[stat.LastIndexOf(')') + 2];
        }
    }
}
