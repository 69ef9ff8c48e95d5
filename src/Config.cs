using Microsoft.Win32;

namespace QualeTor
{
    /// <summary>
    /// Fixed measurement settings and the host, service, app and NIC property lists the diagnostics
    /// read.
    /// </summary>
    static class Config
    {
        /// <summary>
        /// How many pings each cycle sends; every per-cycle figure rests on this count.
        /// </summary>
        public const int Samples = 10;   // số ping mỗi chu kỳ
        public const double NoiseMs = 3; // nhiễu thực tế thường dưới mức này — không coi là đột biến

        /// <summary>Nhóm ping tạo tải mặc định.</summary>
        public static readonly string[][] Targets = new string[][]
        {
            new[] { "Singapore", "dynamodb.ap-southeast-1.amazonaws.com" },
            new[] { "Hong Kong", "dynamodb.ap-east-1.amazonaws.com" },
        };

        /// <summary>
        /// Các Region Amazon dùng để đo ping.
        /// </summary>
        public static readonly string[][] Regions = new string[][]
        {
            new[] { "Singapore", "dynamodb.ap-southeast-1.amazonaws.com" },
            new[] { "Hong Kong", "dynamodb.ap-east-1.amazonaws.com" },
            new[] { "Tokyo", "dynamodb.ap-northeast-1.amazonaws.com" },
            new[] { "Mumbai", "dynamodb.ap-south-1.amazonaws.com" },
            new[] { "Sydney", "dynamodb.ap-southeast-2.amazonaws.com" },
        };

        /// <summary>Dịch vụ có thể đang lặng lẽ tải bản vá/backup trong nền.</summary>
        public static readonly string[] Services = { "wuauserv", "UsoSvc", "BITS", "DoSvc" };

        /// <summary>Ứng dụng đồng bộ/torrent dễ ăn hết băng thông.</summary>
        public static readonly string[] Apps = { "OneDrive", "GoogleDriveFS", "Dropbox", "qbittorrent", "uTorrent", "BitTorrent" };

        /// <summary>Thuộc tính NIC cần tắt (từ khóa, giá trị bình thường, giá trị khuyến nghị).</summary>
        public static readonly string[][] NicFixes =
        {
            new[] { "*SpeedDuplex", "0", "Auto" },
            new[] { "EnableGreenEthernet", "0", "Disable|Off" },
            new[] { "AdvancedEEE", "0", "Disable|Off" },
            new[] { "*EEE", "0", "Disable|Off" },
            new[] { "GigaLite", "0", "Disable|Off" },
            new[] { "PowerSavingMode", "0", "Disable|Off" },
            new[] { "WolShutdownLinkSpeed", "2", "Not Speed Down" },
        };

    }

}
