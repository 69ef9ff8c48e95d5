/*
 * Detects which known or user-added games are running by matching executable names in one Toolhelp
 * process snapshot. Presets plus Custom, minus the Ids in Disabled, form the active list and the
 * watched name set. Load and Save keep Custom and Disabled in the current user's registry, and
 * both call Rebuild, which publishes new active/watched references for readers on other threads.
 * Running returns the first match in list order and RunningAll returns every match. IsRunning
 * rechecks a detected game by process name and refreshes its PIDs, and Icon caches a bitmap per
 * executable path under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace QualeTor
{
    /// <summary>
    /// Nhận diện game đang mở: bám theo TÊN TIẾN TRÌNH (.exe).
    /// Mỗi game có thể có nhiều tiến trình.
    /// </summary>
    class GameDef
    {
        /// <summary>
        /// Rebuild tests this Id against Disabled, so it is the key that turns detection off for a
        /// game.
        /// </summary>
        public string Id;          // "valorant"; tùy chỉnh thì "c:ten-tien-trinh"
        public string NameVi;
        public string NameEn;
        /// <summary>
        /// Compared case-insensitively against snapshot names after ".exe" is stripped; for custom
        /// games Save persists only Procs[0].
        /// </summary>
        public string[] Procs;     // tên tiến trình, KHÔNG gồm .exe
        public bool Custom;

        /// <summary>
        /// Reads L.En on every access, so switching language changes the displayed name without
        /// rebuilding any list.
        /// </summary>
        public string Name { get { return L.T(NameVi, NameEn); } }
    }

    /// <summary>
    /// Result of one detection: the matched definition, its current process IDs and the image path
    /// of the first of them.
    /// </summary>
    class RunningGame
    {
        public GameDef Def;
        /// <summary>
        /// IsRunning assigns a fresh array here when the game's processes change; volatile makes
        /// the new reference visible to other threads.
        /// </summary>
        public volatile int[] Pids;
        /// <summary>
        /// Null when the process cannot be opened or queried; Icon skips caching in that case.
        /// </summary>
        public string ExePath;
    }

    static class GameList
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the CustomGames and DisabledGames multi-string
        /// values.
        /// </summary>
        const string Key = @"Software\QualeTorValorant";

        /// <summary>
        /// Order matters: Running reports the first entry here whose process exists, and custom
        /// games are checked only after all presets.
        /// </summary>
        public static readonly GameDef[] Presets = new[]
        {
            P("valorant",  "VALORANT",             "VALORANT",             "VALORANT-Win64-Shipping"),
            P("lol",       "Liên Minh Huyền Thoại / ĐTCL", "League of Legends / TFT", "League of Legends"),
            P("cs2",       "Counter-Strike 2",     "Counter-Strike 2",     "cs2"),
            P("dota2",     "Dota 2",                "Dota 2",               "dota2"),
            P("pubg",      "PUBG: Battlegrounds",  "PUBG: Battlegrounds",  "TslGame"),
            P("fco",       "FC Online",            "FC Online",            "fczf", "fifa4zf"),
            P("apex",      "Apex Legends",         "Apex Legends",         "r5apex", "r5apex_dx12"),
            P("ow2",       "Overwatch 2",          "Overwatch 2",          "Overwatch"),
            P("fortnite",  "Fortnite",             "Fortnite",             "FortniteClient-Win64-Shipping"),
            P("r6",        "Rainbow Six Siege",    "Rainbow Six Siege",    "RainbowSix", "RainbowSix_Vulkan"),
            P("cod",       "Call of Duty",         "Call of Duty",         "cod"),
            P("naraka",    "Naraka: Bladepoint",   "Naraka: Bladepoint",   "NarakaBladepoint"),
            P("crossfire", "Đột Kích (CrossFire)", "CrossFire",            "crossfire"),
            P("rocket",    "Rocket League",        "Rocket League",        "RocketLeague"),
            P("genshin",   "Genshin Impact",       "Genshin Impact",       "GenshinImpact"),
            P("roblox",    "Roblox",               "Roblox",               "RobloxPlayerBeta"),
        };

        /// <summary>Game của riêng bạn, lưu trong máy.</summary>
        public static List<GameDef> Custom = new List<GameDef>();

        /// <summary>Game đã tắt nhận diện (Id). Mặc định rỗng = nhận diện tất cả.</summary>
        public static HashSet<string> Disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // active/watched được làm mới SAU khi lưu xong nên luồng theo dõi không đọc giữa chừng.
        static volatile GameDef[] active = Presets;
        /// <summary>
        /// Starts with the same names Rebuild would produce from an empty Custom and Disabled, so
        /// detection works before Load runs.
        /// </summary>
        static volatile HashSet<string> watched = new HashSet<string>(Presets.SelectMany(g => g.Procs), StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are executable paths compared case-insensitively; every access goes through
        /// lock(icons) in Icon.
        /// </summary>
        static readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        static GameDef P(string id, string vi, string en, params string[] procs)
        {
            return new GameDef { Id = id, NameVi = vi, NameEn = en, Procs = procs };
        }

        public static GameDef[] Active { get { return active; } }

        /// <summary>
        /// The process name keeps its case in Procs but is lowercased in the Id, e.g. ("My Game",
        /// "MyGame") gives Id "c:mygame".
        /// </summary>
        public static GameDef MakeCustom(string name, string proc)
        {
            return new GameDef { Id = "c:" + proc.ToLowerInvariant(), NameVi = name, NameEn = name, Procs = new[] { proc }, Custom = true };
        }

        /// <summary>
        /// Returns the first game with any process name equal to proc ignoring case, or null when
        /// none matches.
        /// </summary>
        public static GameDef FindByProc(IEnumerable<GameDef> games, string proc)
        {
            return games.FirstOrDefault(g => g.Procs.Any(p => string.Equals(p, proc, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Adds to the existing Custom and Disabled collections rather than replacing them;
        /// registry errors are swallowed, and Rebuild runs either way.
        /// </summary>
        public static void Load()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Key))
                {
                    if (key != null)
                    {
                        var custom = key.GetValue("CustomGames") as string[];
                        if (custom != null)
                            foreach (var line in custom)
                            {
                                // Each stored line is "name|process"; e.g. "Foo|foo" has bar = 3,
                                // giving name "Foo" and process "foo".
                                int bar = line.IndexOf('|');
                                // Skips a line with no bar (-1), an empty name (bar at 0), or
                                // nothing after the bar.
                                if (bar <= 0 || bar == line.Length - 1) continue;
                                string proc = line.Substring(bar + 1).Trim();
                                // Checks presets and the customs added so far, so a process
                                // already covered by a preset, or a repeated line, is dropped.
                                if (FindByProc(Presets.Concat(Custom), proc) != null) continue; // đã có sẵn/đã thêm
                                Custom.Add(MakeCustom(line.Substring(0, bar).Trim(), proc));
                            }

                        // Ids are added as stored; an Id that matches no game has no effect
                        // because Rebuild only tests membership.
                        var off = key.GetValue("DisabledGames") as string[];
                        if (off != null)
                            foreach (var id in off) Disabled.Add(id);
                    }
                }
            }
            catch { }
            Rebuild();
        }

        /// <summary>
        /// Rebuild runs before the write, so in-memory detection reflects the edits even if the
        /// registry write fails.
        /// </summary>
        public static void Save()
        {
            Rebuild();
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Key))
                {
                    // Tên và tiến trình được ghép bằng '|' — thay '|' trong tên để giữ cấu trúc dòng.
                    key.SetValue("CustomGames", Custom.Select(g => g.NameVi.Replace("|", "/") + "|" + g.Procs[0]).ToArray(), RegistryValueKind.MultiString);
                    // Writes the whole set each time, replacing the previous value.
                    key.SetValue("DisabledGames", Disabled.ToArray(), RegistryValueKind.MultiString);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds new collections and swaps the references instead of mutating, so a reader that
        /// already took `active` keeps a consistent array.
        /// </summary>
        static void Rebuild()
        {
            var a = Presets.Concat(Custom).Where(g => !Disabled.Contains(g.Id)).ToArray();
            watched = new HashSet<string>(a.SelectMany(g => g.Procs), StringComparer.OrdinalIgnoreCase);
            active = a; // gán xong mới để luồng theo dõi thấy
        }

        /// <summary>
        /// (tên tiến trình → PID) của mọi tiến trình thỏa <paramref name="names"/>.
        /// </summary>
        static Dictionary<string, List<int>> Snapshot(HashSet<string> names)
        {
            // Case-insensitive keys let PidsOf find names from Procs regardless of how the
            // snapshot cases them.
            var map = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            IntPtr h = CreateToolhelp32Snapshot(2 /*TH32CS_SNAPPROCESS*/, 0);
            // Both a zero handle and INVALID_HANDLE_VALUE (-1) count as failure and give an empty
            // map, which callers treat as nothing running.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return map;
            try
            {
                var e = new PROCESSENTRY32W();
                // The Toolhelp API needs dwSize set to the structure size before Process32First.
                e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32W));
                if (!Process32First(h, ref e)) return map;
                do
                {
                    string exe = e.szExeFile ?? "";
                    // Strips the extension so names compare with Procs, e.g. "cs2.exe" becomes
                    // "cs2".
                    if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = exe.Substring(0, exe.Length - 4);
                    // `continue` inside do-while jumps to the while condition, so the enumeration
                    // still advances to the next process.
                    if (!names.Contains(exe)) continue;
                    List<int> pids;
                    // One list per name, so several processes sharing a name are all collected.
                    if (!map.TryGetValue(exe, out pids)) map[exe] = pids = new List<int>(1);
                    pids.Add((int)e.th32ProcessID);
                }
                while (Process32Next(h, ref e));
            }
            finally { CloseHandle(h); }
            return map;
        }

        /// <summary>
        /// Joins the PIDs of every process name of the game in Procs order; returns an empty array
        /// when none appear in the map.
        /// </summary>
        static int[] PidsOf(GameDef g, Dictionary<string, List<int>> map)
        {
            var pids = new List<int>();
            foreach (var p in g.Procs)
            {
                List<int> one;
                if (map.TryGetValue(p, out one)) pids.AddRange(one);
            }
            return pids.ToArray();
        }

        /// <summary>
        /// Opens with limited query rights only; returns null if opening or the query fails. n goes
        /// in as the buffer capacity and comes back as the length written.
        /// </summary>
        static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(0x1000 /*QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                uint n = (uint)sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>Game đang mở (ưu tiên theo thứ tự danh sách), hoặc null. Một "chụp" tiến trình duy nhất + đường dẫn .exe.</summary>
        public static RunningGame Running()
        {
            // Local copy, so the loop uses one array even if Rebuild swaps `active` meanwhile.
            var games = active;
            if (games.Length == 0) return null;
            Dictionary<string, List<int>> map;
            // A snapshot failure is reported like "no game running".
            try { map = Snapshot(watched); } catch { return null; }
            if (map.Count == 0) return null;
            foreach (var g in games)
            {
                var pids = PidsOf(g, map);
                if (pids.Length == 0) continue;
                // The first game in active order wins; e.g. with VALORANT and CS2 both open,
                // VALORANT is returned because it comes first in Presets.
                return new RunningGame { Def = g, Pids = pids, ExePath = ImagePath(pids[0]) };
            }
            return null;
        }

        /// <summary>MỌI game đang mở cùng lúc.</summary>
        public static List<RunningGame> RunningAll()
        {
            // Same scan as Running but collects every match; returns an empty list, not null, when
            // nothing is found.
            var list = new List<RunningGame>();
            var games = active;
            if (games.Length == 0) return list;
            Dictionary<string, List<int>> map;
            try { map = Snapshot(watched); } catch { return list; }
            if (map.Count == 0) return list;
            foreach (var g in games)
            {
                var pids = PidsOf(g, map);
                if (pids.Length == 0) continue;
                list.Add(new RunningGame { Def = g, Pids = pids, ExePath = ImagePath(pids[0]) });
            }
            return list;
        }

        // Game có thể đổi tiến trình (PID) trong lúc chơi — nếu kiểm tra một PID duy nhất
        // sẽ thấy "game đóng" dù game vẫn mở. Vì vậy kiểm tra theo TÊN tiến trình.
        public static bool IsRunning(RunningGame g)
        {
            try
            {
                // Snapshots only this game's own process names, not `watched`, so the check still
                // works after the game is disabled.
                var pids = PidsOf(g.Def, Snapshot(new HashSet<string>(g.Def.Procs, StringComparer.OrdinalIgnoreCase)));
                // On an empty result the old Pids are kept.
                if (pids.Length > 0) g.Pids = pids; // đã nhảy PID → dùng PID mới
                return pids.Length > 0;
            }
            catch { return true; } // lỗi chụp tạm → coi như còn chạy (tránh dừng oan)
        }

        /// <summary>Biểu tượng game đang mở, cache theo đường dẫn .exe.</summary>
        public static Bitmap Icon(RunningGame g)
        {
            // Returns null without caching anything when there is no game or no path.
            if (g == null || string.IsNullOrEmpty(g.ExePath)) return null;
            lock (icons)
            {
                Bitmap cached;
                if (icons.TryGetValue(g.ExePath, out cached)) return cached;
                Bitmap bmp;
                try
                {
                    using (var ico = System.Drawing.Icon.ExtractAssociatedIcon(g.ExePath))
                        bmp = ico == null ? null : ico.ToBitmap();
                }
                catch { bmp = null; }
                icons[g.ExePath] = bmp; // cache cả trường hợp null để không trích lại liên tục
                return bmp;
            }
        }

        // ===== kernel32 =====

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PROCESSENTRY32W
        {
            /// <summary>
            /// Field order and types mirror the native PROCESSENTRY32W. th32DefaultHeapID is
            /// pointer-sized, and szExeFile is a fixed 260-character buffer marshalled as Unicode.
            /// </summary>
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        /// <summary>
        /// The W entry points match the structure's Unicode CharSet; on failure or at the end of
        /// the list they return false, which ends the enumeration.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)] static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)] static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32W e);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder name, ref uint size);
    }
}
