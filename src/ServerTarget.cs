using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QualeTor
{
    /// <summary>
    /// Máy chủ đang đo. Khu vực (region) đo bằng TCP; máy chủ game đo bằng
    /// ICMP nếu trả lời, không thì TCP connect 443/80, cuối cùng là ping một
    /// hop gần máy chủ trên đường đi (ViaHop).
    /// </summary>
    class ServerTarget
    {
        public string Name;
        public IPAddress Ip;            // máy sẽ nhận ping
        public IPAddress Server;        // region: = Ip; game: IP máy chủ tìm được
        public bool Tcp;                // true = đo bằng Core.TcpMs
        public int Port = 443;          // cổng TCP đo
        public bool ViaHop;             // ping hop gần máy chủ, không phải chính máy đó
        public bool IsGame;

        public string Label { get { return IsGame ? L.T("máy chủ game", "game server") : Name; } }

        /// <summary>
        /// Entry [0] is the display name and [1] is resolved by DNS. Only the first IPv4 is used. A
        /// DNS failure or no IPv4 gives null.
        /// </summary>
        public static ServerTarget Region(int index)
        {
            string[] r = Config.Regions[index];
            IPAddress ip = null;
            try
            {
                ip = Dns.GetHostAddresses(r[1]).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch { }
            return ip == null ? null : new ServerTarget { Name = r[0], Ip = ip, Tcp = true };
        }

        internal static bool IsPublic(IPAddress ip)
        {
            // IPv6 is never public here because exactly 4 bytes are required.
            byte[] b = ip.GetAddressBytes();
            return b.Length == 4 && !ServerFinder.IsPrivate(BitConverter.ToUInt32(b, 0));
        }

        /// <summary>
        /// Failed probes are dropped. With two successes the higher one is returned: {20, 30} gives
        /// 30.
        /// </summary>
        static double? Median3(Func<double?> probe)           // trung vị của 3 lần đo
        {
            var got = new List<double>();
            for (int i = 0; i < 3; i++)
            {
                var r = probe();
                if (r.HasValue) got.Add(r.Value);
            }
            if (got.Count == 0) return null;
            got.Sort();
            return got[got.Count / 2];
        }

        /// <summary>
        /// ICMP tới máy chủ, rồi TCP connect 443, 80; nếu cả hai đều không
        /// trả lời thì dò đường bằng TTL 1..24 và chọn hop công cộng xa nhất
        /// có RTT cao hơn hop nhà mạng ít nhất 10 ms. Không tìm được = null.
        /// </summary>
        public static ServerTarget Game(IPAddress server)
        {
            using (var ping = new Ping())
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Core.PingMs(ping, server, 800) == null) continue;
                    return new ServerTarget { Name = server.ToString(), Ip = server, Server = server, IsGame = true };
                }
            }

            // máy chủ khóa ICMP: thử TCP connect 443 rồi 80
            int[] tcpPorts = { 443, 80 };
            foreach (int port in tcpPorts)
            {
                if (Core.TcpMs(server, 1000, port) == null) continue;
                return new ServerTarget { Name = server.ToString(), Ip = server, Server = server, IsGame = true, Tcp = true, Port = port };
            }

            // All 24 TTLs are probed at once, each with its own Ping, since one Ping instance
            // cannot run two async sends together.
            const int hops = 24;
            var pings = new Ping[hops];
            var tasks = new System.Threading.Tasks.Task<PingReply>[hops];
            try
            {
                for (int i = 0; i < hops; i++)
                {
                    pings[i] = new Ping();
                    tasks[i] = pings[i].SendPingAsync(server, 1500, new byte[32],
                        new PingOptions(i + 1, true));
                }
                // Waits at most 3 s in total. Unfinished or failed tasks count as "no hop".
                try { System.Threading.Tasks.Task.WaitAll(tasks, 3000); } catch { }

                // Index i is TTL i + 1.
                Func<int, IPAddress> hop = i =>
                {
                    if (tasks[i].Status != System.Threading.Tasks.TaskStatus.RanToCompletion) return null;
                    PingReply r = tasks[i].Result;
                    // chỉ nhận router trả TtlExpired có IP công cộng
                    return r.Status == IPStatus.TtlExpired && r.Address != null && IsPublic(r.Address) ? r.Address : null;
                };

                // hop nhà mạng ngay sau modem, lấy RTT làm mốc
                IPAddress isp = hop(1) ?? hop(2);
                double? ispRtt = null;
                // The reference hop comes from TTL 2 or 3; TTL 1 is not considered. Without its
                // RTT no hop can be judged, so the search gives up.
                if (isp != null)
                    using (var p = new Ping())
                        ispRtt = Median3(() => Core.PingMs(p, isp, 800));
                if (ispRtt == null) return null;

                // từ hop xa nhất trở về, hop đầu tiên đo được quyết định
                for (int i = hops - 1; i >= 3; i--)
                {
                    // Walks TTL 24 down to 4, and the first hop that answers decides. If that hop
                    // is within 10 ms of the ISP hop, the result is null and nearer hops are not
                    // tried: ISP 8 ms, hop 17 ms gives 17 < 18, so null.
                    IPAddress h = hop(i);
                    if (h == null) continue;
                    double? m;
                    using (var p = new Ping()) m = Median3(() => Core.PingMs(p, h, 800));
                    if (m == null) continue;
                    if (m.Value < ispRtt.Value + 10) return null;  // quá gần nhà mạng, không đại diện máy chủ
                    // Ip is the hop that gets pinged. Server stays the game server so names show
                    // the real server.
                    return new ServerTarget { Name = server.ToString(), Ip = h, Server = server, IsGame = true, ViaHop = true };
                }
            }
            finally
            {
                foreach (Ping p in pings) if (p != null) p.Dispose();
            }
            return null;
        }
    }
}
