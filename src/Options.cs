using System.Drawing;
using Microsoft.Win32;

namespace QualeTor
{
    /// <summary>Tham số dòng lệnh (chế độ demo, mô phỏng, hộp thoại).</summary>
    class Options
    {
        /// <summary>
        /// Preview runs skip the single-instance mutex.
        /// </summary>
        public string Preview;
        public string Dialog;
        public string Lang;       // "en" để xem giao diện tiếng Anh
        public string ChartGame;  // tên tiến trình game cho trang Biểu đồ
        public string Server;     // server đang giả lập ping
        public Size Screen;
        /// <summary>
        /// Stays 0 when the --simulate value is missing or not an integer.
        /// </summary>
        public int Simulate;
        public bool Tray;
    }
}
