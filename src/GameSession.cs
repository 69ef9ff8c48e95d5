using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace QualeTor
{
    /// <summary>
    /// Một phiên game: đến modem, nhà mạng (nếu lộ ICMP) và máy chủ, ping luôn,
    /// phát hiện giật bằng trung vị cuộn trên chính cái ping đó (không mẫu riêng)
    /// rồi quy đổ giật vào từng chặng bằng cách đối chiếu từng mốc thời gian:
    /// chặng nào tụt cùng lúc thì đổ chặng đó.
    /// </summary>
    class GameSession
    {
        public readonly IPAddress Modem;
        public IPAddress Isp;            // hop nhà mạng, null nếu không tìm được
        /// <summary>
        /// Read by the measuring thread and replaced by the app, hence volatile.
        /// </summary>
        private volatile ServerTarget target;   // thread đo đọc, app đổi khi picker switch
        private volatile ServerTarget pending;  // đợi Tick kế đổi
        public int Total, SrvTotal, SrvLost;
        public bool ModemSeen;        // modem có từng ping được không (bộ lọc)
        private bool inSpike;         // đang trong spike chưa
        private int normalStreak;     // số vòng bình thường liên tiếp sau spike
        public readonly DateTime Started = DateTime.Now;
        public readonly List<double> AllSrv = new List<double>();  // mẫu thô kể cả lúc trễ, cho p90
        public readonly int[] Spikes = new int[3];   // theo Cause
        private readonly Ping ping = new Ping();
        private readonly List<double> winSrv = new List<double>();
        private readonly List<double> winModem = new List<double>();
        private readonly List<double> winIsp = new List<double>();

        public static string CauseName(int i)
        {
            return i == 0 ? L.T("trong nhà (máy / modem)", "home (PC / router)")
                 : i == 1 ? L.T("đường truyền nhà mạng", "your internet line")
                 : L.T("tuyến từ nhà mạng tới máy chủ", "the route from your ISP to the server");
        }
        public static string CauseShort(int i)
        {
            return i == 0 ? L.T("trong nhà", "home")
                 : i == 1 ? L.T("đường truyền", "line")
                 : L.T("tới máy chủ", "server route");
        }
        public static string Advice(int i)
        {
            return i == 0 ? L.T("Phần lớn lần giật do máy hoặc modem: kiểm tra app nặng chạy cùng game, dây LAN, hoặc khởi động lại modem.", "Most spikes came from your PC or router: check heavy apps running alongside the game, the LAN cable, or restart the router.")
                 : i == 1 ? L.T("Phần lớn lần giật do đường truyền: thường là người khác trong nhà đang xem video / tải file. Bật QoS trên modem hoặc hạn chế tải khi chơi.", "Most spikes came from your internet line: usually others at home streaming or downloading. Enable QoS on the router or avoid downloads while playing.")
                 : L.T("Phần lớn lần giật nằm ở tuyến từ nhà mạng tới máy chủ: ngoài tầm máy bạn. Nếu kéo dài nhiều ngày, hãy báo nhà mạng hoặc thử khu vực máy chủ khác trong game.", "Most spikes were on the route from your ISP to the server: outside your PC's control. If it lasts for days, contact your ISP or try another server region in the game.");
        }

        public GameSession(IPAddress modem, ServerTarget t)
        {
            Modem = modem;
            target = t;
            if (t != null) Isp = Core.FindIspHop(t.Ip, modem);
        }

        /// <summary>
        /// pending comes first so callers see a switch before Tick applies it.
        /// </summary>
        public ServerTarget Target { get { return pending ?? target; } }
        /// <summary>
        /// null is ignored. A second call before Tick replaces the first.
        /// </summary>
        public void SetTarget(ServerTarget t) { if (t != null) pending = t; }
        public int TotalSpikes { get { return Spikes.Sum(); } }

        static double? Median(List<double> w)
        {
            if (w.Count == 0) return null;
            List<double> s = w.OrderBy(x => x).ToList();
            // For an even count this is the lower middle: {10, 20, 30, 40} gives 20.
            return s[(s.Count - 1) / 2];  // trung vị dưới
        }

        static void Push(List<double> w, double? v)
        {
            if (v == null) return;
            w.Add(v.Value);
            // Holds the last 60 values. Lost probes are never pushed, so losses never shift the
            // baseline.
            if (w.Count > 60) w.RemoveAt(0);
        }

        /// <summary>Đo tất cả, trả mẫu vừa đo; spike gán NewSpikeCause.</summary>
        public Sample Tick()
        {
            // The switch is applied only here, on the thread that fills the windows.
            // Taken and cleared in one step, so a SetTarget made meanwhile waits for the next Tick.
            ServerTarget nt = Interlocked.Exchange(ref pending, null);
            if (nt != null)
            {
                ServerTarget old = target;
                target = nt;
                // Only the server window is reset; the modem and ISP links are unchanged.
                winSrv.Clear();
                inSpike = false; normalStreak = 0;
                // chuyển sang máy chủ game: bỏ thống kê cũ của máy chủ khu vực
                if (nt.IsGame && (old == null || !old.IsGame))
                {
                    AllSrv.Clear(); SrvTotal = 0; SrvLost = 0;
                }
                if (Isp == null)
                    Isp = Core.FindIspHop(nt.Ip, Modem);
            }
            ServerTarget tgt = target;  // một ảnh chụp: app có thể đổi cuối tick, sample phải khớp Label/ServerName bản đang đo
            Sample s = new Sample { Time = DateTime.Now };
            if (tgt != null) { s.Label = tgt.Label; s.ServerName = tgt.IsGame ? tgt.Server.ToString() : tgt.Name; }

            s.Modem = Core.PingMs(ping, Modem, 500);
            if (s.Modem != null) ModemSeen = true;
            if (Isp != null) s.Isp = Core.PingMs(ping, Isp, 600);
            if (tgt != null) s.Srv = tgt.Tcp ? Core.TcpMs(tgt.Ip, 1000, tgt.Port) : Core.PingMs(ping, tgt.Ip, 1000);

            Total++;
            // Medians are taken before this tick is pushed, so a spike sample never raises its own
            // baseline.
            double? bSrv = Median(winSrv), bModem = Median(winModem), bIsp = Median(winIsp);
            s.Baseline = bSrv;

            // giật = mất mẫu, hoặc cao hơn trung vị quá max(15 ms, 40%)
            bool det = false;
            // With a median of 50 the limit is max(15, 20) = 20, so a spike is above 70 ms. With a
            // median of 20 it is 15, so above 35 ms.
            double threshold = Math.Max(15, (bSrv ?? 0) * 0.4);
            // Needs 10 server samples first; losses during warm-up are not spikes.
            if (tgt != null && winSrv.Count >= 10 && bSrv != null)
                if (s.Srv == null) det = true;
                else if (s.Srv.Value > bSrv.Value + threshold) det = true;

            // Spike and lost samples are included, so p90 and loss reflect what the player saw.
            if (tgt != null) { SrvTotal++; if (s.Srv != null) AllSrv.Add(s.Srv.Value); else SrvLost++; }

            if (det)
            {
                s.Spike = true; normalStreak = 0;
                // A spike is counted and classified once, at its first sample. It ends only after
                // 3 normal ticks in a row, so one or two good ticks inside a bad run do not start
                // a new spike.
                if (!inSpike) { inSpike = true; s.NewSpikeCause = Classify(s, bModem, bIsp); Spikes[s.NewSpikeCause]++; }
            }
            else if (inSpike && ++normalStreak >= 3)
                inSpike = false;

            Push(winSrv, s.Srv); Push(winModem, s.Modem); Push(winIsp, s.Isp);
            return s;
        }

        /// <summary>
        /// Quy giật vào chặng: 0 = trong nhà (modem mất hoặc cao hơn mốc
        /// 10 ms), 1 = đường truyền (hop nhà mạng cao hơn mốc 15 ms, hoặc
        /// mất cùng lúc với máy chủ), 2 = tuyến tới máy chủ.
        /// </summary>
        int Classify(Sample s, double? bModem, double? bIsp)
        {
            // Order matters: home is checked first, then the line, and anything else goes to the
            // route. With no modem baseline the home check is skipped.
            if (bModem != null && (s.Modem == null || s.Modem.Value > bModem.Value + 10)) return 0;
            if (Isp != null)
            {
                if (s.Isp != null && bIsp != null && s.Isp.Value > bIsp.Value + 15) return 1;
                if (s.Isp == null && s.Srv == null) return 1;
            }
            return 2;
        }
    }
}
