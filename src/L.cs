using System.Globalization;
using System.Management;
using System.Windows.Forms;

namespace QualeTor
{
    /// <summary>
    /// Hai ngôn ngữ: Tiếng Việt và English.
    /// </summary>
    static class L
    {
        /// <summary>
        /// Picks both the string T returns and the culture F and N format with, for every later
        /// call.
        /// </summary>
        public static bool En;

        /// <summary>Culture dùng để định dạng số/ngày — chọn theo ngôn ngữ đang bật.</summary>
        public static CultureInfo C { get { return En ? Us : Vi; } }

        public static string T(string vi, string en) { return En ? en : vi; }
        public static string F(string fmt, params object[] args) { return string.Format(C, fmt, args); }
        public static string N(double v, string fmt) { return v.ToString(fmt, C); }

        static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
        static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    }
}
