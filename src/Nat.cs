using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;

namespace QualeTor
{
    // ===== Mức ổn định & chẩn đoán =====

    /// <summary>Card mạng đang dùng.</summary>
    class NetInfo
    {
        public string Name, Desc;
        public IPAddress Gateway;
        public long Speed;
        public bool IsWifi;
    }

    class Stat
    {
        public double Median, Min, Max;
        public int Lost, Total;
    }

    /// <summary>Thay đổi NIC khuyến nghị (trùng từ khóa → giá trị tốt cần lấy).</summary>
    class NicChange
    {
        public string Keyword, Want, Old, DisplayName, Label;
    }

    /// <summary>Một mục trong Sao lưu &amp; Khôi phục.</summary>
    class RestoreItem
    {
        public int Kind; // 0 Fast Startup, 1 PCI ASPM, 2 NIC
        /// <summary>
        /// Kind 0: "1" means turn Fast Startup back on. Kind 1: an ASPM level parsed with the
        /// invariant culture, which throws on non-integers.
        /// </summary>
        public string Value, Scheme;
        /// <summary>
        /// Current ASPM level shown before the arrow; only read when Kind is 1.
        /// </summary>
        public int Current;
        public bool FromBackup;
        public NicChange Nic;
        /// <summary>
        /// Example: Kind 1, Current 2, Value "0", not from backup, gives "PCI Express ASPM on AC
        /// power: Maximum → Off   (Windows default)".
        /// </summary>
        public string Text()
        {
            string s;
            if (Kind == 0) s = Value == "1" ? L.T("Bật lại Fast Startup", "Turn Fast Startup back on") : L.T("Tắt Fast Startup", "Turn Fast Startup off");
            else if (Kind == 1) s = L.F(L.T("PCI Express ASPM khi cắm sạc: {0} → {1}", "PCI Express ASPM on AC power: {0} → {1}"), AspmName(Current), AspmName(int.Parse(Value, CultureInfo.InvariantCulture)));
            else s = Nic.Label;
            // A backed-up value outranks the default labels, whatever the kind.
            string from = FromBackup ? L.T("giá trị trước khi sửa", "value before the fix")
                : Kind == 2 ? L.T("mặc định của driver", "driver default")
                : L.T("mặc định Windows", "Windows default");
            return s + "   (" + from + ")";
        }
        /// <summary>
        /// Levels outside 0–2 are shown as the bare number.
        /// </summary>
        internal static string AspmName(int v) { switch (v) { case 0: return L.T("Tắt", "Off"); case 1: return L.T("Tiết kiệm vừa", "Moderate"); case 2: return L.T("Tiết kiệm tối đa", "Maximum"); default: return v.ToString(CultureInfo.InvariantCulture); } }
    }

    class Target
    {
        public string Name;
        public IPAddress Ip;
    }

    class Diagnosis
    {
        public NetInfo Net;
        public int BootType = -1;          // -1 = không đọc được
        public DateTime? LastCold;         // null nếu không xác định được
        public bool FastStartupOn;
        public bool SlowCable;
        public System.Collections.Generic.List<NicChange> NicPlan = new System.Collections.Generic.List<NicChange>();
        public int AspmAc = -1;            // -1 = không đọc được
        public System.Collections.Generic.List<RestoreItem> Restore = new System.Collections.Generic.List<RestoreItem>();
    }

    /// <summary>Một điểm dữ liệu — dùng cho cả Biểu đồ lẫn xuất CSV.</summary>
    class Sample
    {
        public DateTime Time;
        public double? Modem, Isp, Srv, Baseline;
        public bool Spike;
        public int NewSpikeCause = -1;
        public string Label;
        public string ServerName; // nhóm ping tạo tải được dùng lúc đo
    }
}
