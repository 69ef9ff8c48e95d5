/*
 * Builds the main window with an Overview page, a Chart page, a game-mode bar and a tray icon, and
 * starts four background threads once the window handle exists: a once-a-second measuring loop, a
 * three-second game watcher, an initial diagnosis, and a listener that brings the window forward.
 * Worker threads never touch controls directly; they post work through Ui. The watcher and the
 * measuring loop coordinate through the volatile game and renew fields. GameOn and GameOff change
 * game and then raise renew, and Measure then starts a new GameSession, writing advice for the
 * game session that just ended. Samples build up in a locked list that both the chart and the CSV
 * export read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QualeTor
{
    /// <summary>
    /// Cửa sổ chính: Tổng quan (chẩn đoán, Hạ Ping, khôi phục), Biểu đồ (phiên đo, xuất CSV),
    /// chế độ chơi game, biểu tượng khay.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Registry key under the current user that holds the accepted Terms version and the chosen
        /// language; Saved reads it and AcceptTerms writes it.
        /// </summary>
        const string Key = @"Software\QualeTorValorant";
        /// <summary>
        /// Indexed by spike cause 0–2, the same index passed to GameSession.CauseShort, so colours
        /// in the chart legend and the spike bars match.
        /// </summary>
        static readonly Color[] CauseColors = { Theme.Bad, Theme.Warn, Theme.Accent };

        readonly Options opt;
        readonly NotifyIcon tray;
        bool startHidden, quitting, firstRun;
        /// <summary>
        /// PreviewReady decrements this and takes the screenshot only when it reaches exactly zero.
        /// For example, with both --dialog and --simulate it starts at 3, so all three events must
        /// happen first.
        /// </summary>
        int previewWaits = 1;   // cửa sổ hiện + hộp thoại --dialog + hết --simulate

        // Tổng quan
        readonly Panel overview, chartPage;
        /// <summary>
        /// Emptied and rebuilt on every ShowDiagnosis call; it holds a "diagnosing" placeholder
        /// until the first result arrives.
        /// </summary>
        readonly FlowLayoutPanel findings;
        readonly Button fixBtn, restoreBtn;
        readonly Label status;
        readonly ListView table;

        // Chế độ chơi game: chỉ luồng theo dõi đổi, dưới gameLock
        readonly object gameLock = new object();
        readonly ImageBox gameIcon;
        readonly Label gameLabel;
        /// <summary>
        /// Volatile because Measure and FindGameServer read it without the lock; it is only
        /// assigned inside GameOn and GameOff, which always run under gameLock.
        /// </summary>
        volatile RunningGame game;
        /// <summary>
        /// Services that GameOn actually stopped, so GameOff restarts exactly these and nothing
        /// else.
        /// </summary>
        List<string> pausedSvcs = new List<string>();
        /// <summary>
        /// Process id to name for the processes GameOn suspended; the ids are resumed in GameOff,
        /// while the names are only used for the status text.
        /// </summary>
        Dictionary<int, string> pausedApps = new Dictionary<int, string>();

        // Biểu đồ
        readonly ComboBox picker;
        readonly ImageBox chart;
        readonly Label chartStats, chartNote, advice;
        /// <summary>
        /// Every sample since start is kept here under lock(samples); DrawChart reads only the last
        /// 300, while ExportCsv copies them all.
        /// </summary>
        readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// The session currently being ticked, replaced by Measure; FindGameServer compares against
        /// it so that a search stops once its session is superseded.
        /// </summary>
        volatile GameSession session;
        volatile bool renew;         // luồng đo tạo phiên mới ở vòng kế
        /// <summary>
        /// Index into Config.Regions used when a new session starts; PickRegion changes it only
        /// after the chosen region resolves.
        /// </summary>
        volatile int region;
        /// <summary>
        /// PickRegion switches the session back to this target when the user re-selects the
        /// game-server item.
        /// </summary>
        volatile ServerTarget gameServer;   // máy chủ game của phiên: mục cuối của picker
        /// <summary>
        /// True while ResetPicker changes the selection from code, so PickRegion ignores the
        /// SelectedIndexChanged events it raises.
        /// </summary>
        bool picking;

        /// <summary>
        /// Language is settled first so that the Terms dialog appears in the saved language, and
        /// AcceptTerms runs before any control is built because it can end the process.
        /// </summary>
        public MainForm(Options o)
        {
            opt = o;
            // An explicit o.Lang takes precedence over the saved "Lang" value; in both cases only
            // "en" sets L.En.
            L.En = o.Lang != null ? o.Lang == "en" : Saved("Lang") as string == "en";
            // Whenever the saved version differs from DonateInfo.TermsVersion, including when
            // nothing is saved, the Terms are shown again.
            if (Saved("Terms") as string != DonateInfo.TermsVersion) AcceptTerms();
            GameList.Load();
            ServerFinder.Cleanup();
            startHidden = o.Tray;
            if (o.Dialog != null) previewWaits++;
            if (o.Simulate > 0) previewWaits++;

            Text = L.T("Hạ Ping", "QualeTor");
            Font = new Font("Segoe UI", 10F);
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // With no o.Screen size, the window is 1000×720 capped to the working area; for
            // example, an 800×600 working area gives 800×600.
            Size = o.Screen.IsEmpty ? new Size(Math.Min(1000, wa.Width), Math.Min(720, wa.Height)) : o.Screen;

            // -- đầu trang: tên, trang, nút hộp thoại
            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Card, Padding = new Padding(16, 10, 16, 8) };
            var title = new Label { Text = Text, AutoSize = true, Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Theme.Text, Dock = DockStyle.Left };
            var nav = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(16, 0, 0, 0) };
            var tabOverview = Dialogs.DialogButton(L.T("Tổng quan", "Overview"), Theme.Accent);
            var tabChart = Dialogs.Secondary(L.T("Biểu đồ", "Chart"));
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
            var games = Dialogs.Secondary(L.T("Danh sách game", "Game list"));
            var notice = Dialogs.Secondary(L.T("Lưu ý", "Notice"));
            var donate = Dialogs.DialogButton(L.T("Ủng hộ", "Donate"), Theme.Donate);
            foreach (Button b in new[] { tabOverview, tabChart, games, notice, donate }) b.Margin = new Padding(0, 0, 8, 0);
            nav.Controls.AddRange(new Control[] { tabOverview, tabChart });
            right.Controls.AddRange(new Control[] { games, notice, donate });
            games.Click += delegate { Open(Dialogs.Games()); };
            notice.Click += delegate { Open(Dialogs.Notice()); };
            donate.Click += delegate { Open(Dialogs.Donate()); };
            // Docking is laid out from the end of the collection, so right takes its edge first,
            // and title ends up at the far left with nav just to its right.
            header.Controls.AddRange(new Control[] { nav, title, right });

            var gameBar = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(16, 6, 16, 0) };
            gameIcon = new ImageBox { Dock = DockStyle.Left, Width = 24, Visible = false };
            gameLabel = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, UseMnemonic = false, Padding = new Padding(6, 2, 0, 0) };
            // gameIcon is last, so it docks left first and the label fills what is left.
            gameBar.Controls.AddRange(new Control[] { gameLabel, gameIcon });
            // Safe to call before the handle exists because it sets control properties directly
            // rather than going through Ui.
            GameIdle();

            // -- trang Tổng quan
            overview = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 8, 16, 8) };
            // Placed inside the AutoScroll panel at a fixed location, so the overview scrolls once
            // findings and the table grow taller than the window.
            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Location = new Point(16, 8) };
            body.Controls.Add(Dialogs.Para(L.T("Sửa vĩnh viễn", "Permanent fixes"), Theme.Text, new Font("Segoe UI", 13F, FontStyle.Bold), 900));
            findings = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            findings.Controls.Add(Dialogs.Para(L.T("Đang chẩn đoán…", "Diagnosing…"), Theme.Muted, null, 900));
            fixBtn = Dialogs.DialogButton(L.T("Hạ Ping", "Fix ping"), Theme.Accent);
            restoreBtn = Dialogs.Secondary(L.T("Khôi phục cài đặt gốc", "Restore original settings"));
            fixBtn.Click += delegate { FixPing(); };
            restoreBtn.Click += delegate { RestoreSettings(); };
            status = Dialogs.Para("", Theme.Muted, null, 900);
            status.Margin = new Padding(0, 10, 0, 6);
            // Stays hidden until FixPing fills in its first Before/After rows.
            table = new ListView
            {
                View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Visible = false,
                BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Size = new Size(900, 90),
            };
            table.Columns.Add(L.T("Máy chủ", "Server"), 140);
            table.Columns.Add(L.T("Trước", "Before"), 280);
            table.Columns.Add(L.T("Sau", "After"), 280);
            table.Columns.Add(L.T("Thay đổi", "Change"), 180);
            body.Controls.AddRange(new Control[] { findings, Dialogs.ButtonRow(fixBtn, restoreBtn), status, table });
            overview.Controls.Add(body);

            // -- trang Biểu đồ
            chartPage = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), Visible = false };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            picker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text, Width = 260, Margin = new Padding(0, 10, 8, 0) };
            // Item i stands for Config.Regions[i]; ResetPicker may add one extra item past these
            // for the detected game server.
            foreach (string[] r in Config.Regions) picker.Items.Add(r[0]);
            // Set before the handler is attached, so no PickRegion runs during construction.
            picker.SelectedIndex = 0;
            picker.SelectedIndexChanged += delegate { PickRegion(); };
            var export = Dialogs.Secondary(L.T("Xuất CSV", "Export CSV"));
            export.Click += delegate { ExportCsv(); };
            bar.Controls.Add(new Label { Text = L.T("Đo tới:", "Measure:"), AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 13, 6, 0) });
            bar.Controls.AddRange(new Control[] { picker, Dialogs.ButtonRow(export) });
            chartNote = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Warn, UseMnemonic = false, Padding = new Padding(0, 6, 0, 0) };
            chart = new ImageBox { Dock = DockStyle.Fill, BackColor = Theme.Card };
            // The chart bitmap is sized to the control, so every resize needs a fresh drawing.
            chart.Resize += delegate { DrawChart(); };
            chartStats = new Label { Dock = DockStyle.Bottom, Height = 30, ForeColor = Theme.Text, UseMnemonic = false, Padding = new Padding(0, 8, 0, 0) };
            advice = new Label { Dock = DockStyle.Bottom, Height = 48, ForeColor = Theme.Good, UseMnemonic = false };
            // chart is added first, so it docks last and fills whatever the note, bar, stats and
            // advice leave.
            chartPage.Controls.AddRange(new Control[] { chart, chartNote, bar, chartStats, advice });

            // Fill pages go first and header last, so header takes the top, gameBar sits below it,
            // and the visible page fills the rest.
            Controls.AddRange(new Control[] { overview, chartPage, gameBar, header });
            tabOverview.Click += delegate { ShowPage(true, tabOverview, tabChart); };
            tabChart.Click += delegate { ShowPage(false, tabOverview, tabChart); };
            if (o.Simulate > 0) ShowPage(false, tabOverview, tabChart);   // --simulate là một phiên game trên trang Biểu đồ

            // -- khay
            var menu = new ContextMenuStrip();
            menu.Items.Add(L.T("Mở", "Open"), null, delegate { ShowWindow(); });
            menu.Items.Add(L.T("Thoát", "Exit"), null, delegate { Quit(); });
            // The icon stays visible while the window is hidden and is only removed in Quit or
            // OnFormClosed.
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = Text, ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { ShowWindow(); };

            Shown += delegate
            {
                // A first-run notice passes preview false, so it does not count toward
                // previewWaits.
                if (firstRun) Open(Dialogs.Notice(), false);
                if (opt.Dialog == "restore") RestoreSettings();
                else
                {
                    Form d = opt.Dialog == "notice" ? Dialogs.Notice() : opt.Dialog == "terms" ? Dialogs.Terms(false)
                           : opt.Dialog == "donate" ? Dialogs.Donate() : opt.Dialog == "games" ? Dialogs.Games() : null;
                    // Posted rather than called directly: Open is modal, so a direct call would
                    // hold this handler until the dialog closes and delay the PreviewReady call
                    // below.
                    if (d != null) BeginInvoke((Action)(() => Open(d)));
                    else if (opt.Dialog != null) PreviewReady();
                }
                PreviewReady();
            };
        }

        static object Saved(string name)
        {
            // Returns null when the key or value is missing, or when the registry read throws for
            // any reason.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name); }
            catch { return null; }
        }

        /// <summary>Lần đầu: Điều khoản trước mọi thứ. Retry = đổi ngôn ngữ, Cancel = thoát, OK = lưu.</summary>
        void AcceptTerms()
        {
            // Retry flips the language and shows the dialog again; any result other than OK or
            // Retry exits the whole process before the form is built.
            while (true)
            {
                DialogResult r;
                using (var t = Dialogs.Terms(true)) r = t.ShowDialog();
                if (r == DialogResult.Retry) { L.En = !L.En; continue; }
                if (r != DialogResult.OK) Environment.Exit(0);
                using (var k = Registry.CurrentUser.CreateSubKey(Key))
                {
                    k.SetValue("Terms", DonateInfo.TermsVersion);
                    k.SetValue("Lang", L.En ? "en" : "vi");
                }
                // Makes the Shown handler open the Notice dialog once after a first acceptance.
                firstRun = true;
                return;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // --tray: lần hiện đầu tiên bị nuốt, cửa sổ chỉ tạo handle và nằm trong khay.
            if (startHidden) { startHidden = false; value = false; if (!IsHandleCreated) CreateHandle(); }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A non-null session or a raised renew means the threads are already running, so a
            // recreated handle does not start a second set.
            if (session != null || renew) return;
            renew = true;
            Background(Measure);
            Background(Watch);
            // Diagnosis blocks, so it runs off the UI thread and only the display step is posted
            // back.
            Background(delegate { var d = Core.Diagnose(); Ui(() => ShowDiagnosis(d)); });
            Background(delegate
            {
                // Lần chạy thứ hai đặt sự kiện này (Program.Main) → hiện cửa sổ.
                using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\QualeTorValorant_Show"))
                    while (ev.WaitOne()) Ui(ShowWindow);
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Đóng cửa sổ = thu xuống khay; chỉ Thoát mới kết thúc.
            if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            // Other close reasons, such as system shutdown, go through and lead to OnFormClosed.
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Undoes game mode on close so that stopped services restart and suspended processes
            // resume.
            lock (gameLock) if (game != null) GameOff();
            tray.Visible = false;
            base.OnFormClosed(e);
        }

        void Quit()
        {
            // Set before exiting so any close that the exit triggers is not turned back into a
            // hide.
            quitting = true;
            // Game mode is undone before Environment.Exit, because the exit skips normal form
            // teardown.
            lock (gameLock) if (game != null) GameOff();
            tray.Visible = false;
            Environment.Exit(0);
        }

        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// first true shows Overview and highlights a, otherwise Chart and b; the chart is redrawn
        /// on show because Measure only redraws it while the page is visible.
        /// </summary>
        void ShowPage(bool first, Button a, Button b)
        {
            overview.Visible = first; chartPage.Visible = !first;
            a.BackColor = first ? Theme.Accent : Theme.Card; a.FlatAppearance.BorderSize = first ? 0 : 1;
            b.BackColor = first ? Theme.Card : Theme.Accent; b.FlatAppearance.BorderSize = first ? 1 : 0;
            if (!first) DrawChart();
        }

        void Open(Form f, bool preview = true)
        {
            // The dialog is always disposed after it closes; preview false keeps it out of the
            // previewWaits count.
            using (f)
            {
                if (preview) f.Shown += delegate { PreviewReady(); };
                f.ShowDialog(this);
            }
        }

        void Ui(Action a)
        {
            // BeginInvoke returns at once; posts are dropped before the handle exists, and
            // exceptions from a form being torn down between the check and the call are swallowed.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        /// <summary>Việc chặn (mạng, công cụ Windows) chạy nền; lỗi hiện ở dòng trạng thái thay vì đóng app.</summary>
        void Background(ThreadStart work)
        {
            // Background threads do not keep the process alive; an exception ends up in the status
            // line and Busy(false) re-enables the Fix and Restore buttons.
            new Thread(() => { try { work(); } catch (Exception e) { Ui(() => Busy(false, e.Message)); } }) { IsBackground = true }.Start();
        }

        // ===== --preview =====

        /// <summary>Khi mọi thứ --preview đợi đã xong: chụp màn hình ra PNG rồi thoát.</summary>
        void PreviewReady()
        {
            // Every call decrements, even without --preview, so the count stays consistent; the
            // 1500 ms delay lets the window and any dialog finish painting.
            if (--previewWaits != 0 || opt.Preview == null) return;
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += delegate
            {
                timer.Stop();
                Rectangle b = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    // Captures the whole primary screen, including any modal dialog on top, saves
                    // it as PNG to opt.Preview, then quits.
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    bmp.Save(opt.Preview, ImageFormat.Png);
                }
                Quit();
            };
            timer.Start();
        }

        // ===== Tổng quan =====

        void ShowDiagnosis(Diagnosis d)
        {
            // Layout is suspended while every line is rebuilt, so the panel lays out once rather
            // than after each added paragraph.
            findings.SuspendLayout();
            findings.Controls.Clear();
            Action<Color, string> add = (c, t) => findings.Controls.Add(Dialogs.Para(t, c, null, 900));
            string cold = d.LastCold == null ? L.T("không rõ", "unknown") : d.LastCold.Value.ToString("g", L.C);
            if (d.Net == null) add(Theme.Bad, L.T("Không tìm thấy card mạng có gateway: máy đang không có mạng.", "No adapter with a gateway found: this PC is offline."));
            else add(Theme.Text, L.F(L.T("Card mạng: {0} ({1}) — {2}, {3} Mbps, modem {4}", "Adapter: {0} ({1}) — {2}, {3} Mbps, router {4}"),
                d.Net.Name, d.Net.Desc, d.Net.IsWifi ? "Wi-Fi" : L.T("cáp LAN", "cable"), L.N(d.Net.Speed / 1e6, "#,0"), d.Net.Gateway));
            add(d.FastStartupOn ? Theme.Warn : Theme.Good, d.FastStartupOn
                ? L.T("Fast Startup đang bật: tắt máy không thật sự tắt, card mạng và driver mang trạng thái cũ sang lần bật sau, ping dễ tăng dần theo ngày.", "Fast Startup is on: shutting down doesn't really shut down, so the adapter and its driver carry old state into the next start and ping tends to creep up over days.")
                : L.T("Fast Startup đã tắt: mỗi lần tắt máy là tắt hẳn.", "Fast Startup is off: every shutdown is a full one."));
            // BootType below 0 means unreadable, 0 a cold boot, 1 Fast Startup, and any other
            // value a resume from hibernation.
            if (d.BootType < 0) add(Theme.Muted, L.T("Không đọc được kiểu khởi động gần nhất (nhật ký sự kiện).", "Could not read the last boot type (event log)."));
            else if (d.BootType == 0) add(Theme.Good, L.T("Lần khởi động gần nhất là khởi động nguội: card mạng và driver được nạp mới.", "The last start was a cold boot: the adapter and its driver were loaded fresh."));
            else add(Theme.Warn, L.F(d.BootType == 1
                ? L.T("Lần khởi động gần nhất dùng Fast Startup (không phải khởi động thật). Lần khởi động nguội gần nhất: {0}.", "The last start used Fast Startup (not a real boot). Last cold boot: {0}.")
                : L.T("Lần khởi động gần nhất là tiếp tục từ ngủ đông. Lần khởi động nguội gần nhất: {0}.", "The last start resumed from hibernation. Last cold boot: {0}."), cold));
            if (d.SlowCable) add(Theme.Warn, L.F(L.T("Cáp mạng chỉ kết nối ở {0} Mbps (dưới 1 Gbps): kiểm tra dây LAN (Cat5e trở lên) và cổng modem.", "The cable links at only {0} Mbps (under 1 Gbps): check the LAN cable (Cat5e or better) and the router port."), L.N(d.Net.Speed / 1e6, "#,0")));
            // Lists each planned adapter change as a bullet line taken from NicPlan, which is what
            // Fix ping will apply.
            if (d.Net != null)
                add(d.NicPlan.Count == 0 ? Theme.Good : Theme.Warn, d.NicPlan.Count == 0
                    ? L.T("Card mạng không bật tính năng tiết kiệm điện nào làm tăng ping.", "The adapter has no power-saving setting on that adds latency.")
                    : L.T("Card mạng đang bật tiết kiệm điện (card ngủ giữa các gói, ping dao động). Hạ Ping sẽ đổi:", "The adapter has power saving on (it sleeps between packets, so ping jitters). Fix ping will change:")
                      + string.Concat(d.NicPlan.Select(c => "\n•  " + c.Label)));
            // AspmAc below 0 means it could not be read, 0 is shown as good, and any other value
            // is a warning, with its name from RestoreItem.AspmName.
            if (d.AspmAc < 0) add(Theme.Muted, L.T("Không đọc được PCIe ASPM (powercfg).", "Could not read PCIe ASPM (powercfg)."));
            else add(d.AspmAc == 0 ? Theme.Good : Theme.Warn, L.F(d.AspmAc == 0
                ? L.T("PCIe ASPM khi cắm sạc: {0}: khe PCIe không ngủ giữa các gói.", "PCIe ASPM on AC power: {0}: the PCIe link doesn't sleep between packets.")
                : L.T("PCIe ASPM khi cắm sạc: {0}: khe PCIe của card mạng ngủ giữa các gói và phải thức dậy, thêm độ trễ.", "PCIe ASPM on AC power: {0}: the adapter's PCIe link sleeps between packets and must wake up, adding latency."), RestoreItem.AspmName(d.AspmAc)));
            findings.ResumeLayout();
        }

        void Busy(bool busy, string text)
        {
            // Both buttons are disabled together so that a fix and a restore can never overlap.
            fixBtn.Enabled = restoreBtn.Enabled = !busy;
            status.Text = text;
        }

        /// <summary>Đo Trước, sửa vĩnh viễn (có sao lưu), khởi động lại card nếu cần, đo Sau.</summary>
        void FixPing()
        {
            Busy(true, L.T("Đang đo ping trước khi sửa…", "Measuring ping before the fix…"));
            Background(delegate
            {
                // The same target list is measured before and after, so before[i] and after[i]
                // always refer to the same server.
                List<Target> targets = Core.Targets();
                List<Stat> before = targets.Select(Core.Measure).ToList();
                Ui(() => Busy(true, L.T("Đang sửa… mạng có thể ngắt 5–10 giây.", "Fixing… the network may drop for 5–10 seconds.")));
                // Diagnosis runs again here rather than reusing the overview result, so the fix
                // works from the current state; the adapter is only restarted when Fix reports a
                // change.
                Diagnosis d = Core.Diagnose();
                if (Core.Fix(d)) Core.RestartNic(d.Net);
                Ui(() => Busy(true, L.T("Đang đo ping sau khi sửa…", "Measuring ping after the fix…")));
                List<Stat> after = targets.Select(Core.Measure).ToList();
                // A second diagnosis after the fix refreshes the findings to show the new state.
                d = Core.Diagnose();
                Ui(delegate
                {
                    table.Items.Clear();
                    for (int i = 0; i < targets.Count; i++)
                        table.Items.Add(new ListViewItem(new[] { targets[i].Name, StatText(before[i]), StatText(after[i]), Change(before[i], after[i]) }));
                    table.Visible = true;
                    ShowDiagnosis(d);
                    Busy(false, targets.Count == 0 ? L.T("Đã sửa, nhưng không phân giải được máy chủ đo nào.", "Fixed, but no measuring server could be resolved.") : L.T("Đã sửa xong. Trước / Sau:", "Done. Before / After:"));
                });
            });
        }

        internal static string StatText(Stat s)
        {
            // Total 0 also matches, since 0 equals 0, so a target with no packets reads as all
            // lost.
            if (s.Lost == s.Total) return L.T("mất hết gói", "all lost");
            return L.F(L.T("{0} ms  ({1}–{2}), mất {3}/{4}", "{0} ms  ({1}–{2}), lost {3}/{4}"), L.N(s.Median, "0"), L.N(s.Min, "0"), L.N(s.Max, "0"), s.Lost, s.Total);
        }

        /// <summary>Chênh lệch trung vị Sau − Trước; dưới Config.NoiseMs là không đổi.</summary>
        internal static string Change(Stat before, Stat after)
        {
            // If either side lost every packet there is no median to compare, so a dash is shown.
            if (before.Lost == before.Total || after.Lost == after.Total) return "—";
            double d = after.Median - before.Median;
            // For example, a median of 42 before and 30 after gives d = −12, shown as "−12 ms" if
            // 12 is at least Config.NoiseMs, otherwise "no change".
            return Math.Abs(d) < Config.NoiseMs ? L.T("không đổi", "no change") : (d > 0 ? "+" : "−") + L.N(Math.Abs(d), "0") + " ms";
        }

        /// <summary>Khôi phục cài đặt gốc: chẩn đoán lại, hỏi mục nào, áp dụng, làm mới.</summary>
        void RestoreSettings()
        {
            Busy(true, L.T("Đang kiểm tra cài đặt…", "Checking settings…"));
            Background(delegate
            {
                Diagnosis d = Core.Diagnose();
                Ui(delegate
                {
                    // Flow is background diagnose, UI dialog, background restore, then UI refresh;
                    // the adapter restart reuses d.Net from this first diagnosis.
                    ShowDiagnosis(d);
                    Busy(false, "");
                    if (d.Restore.Count == 0)
                    {
                        // Called before the MessageBox because the box is modal and would
                        // otherwise hold back the preview screenshot.
                        PreviewReady();
                        MessageBox.Show(this, L.T("Không có gì để khôi phục: mọi cài đặt đang ở giá trị gốc.", "Nothing to restore: every setting is at its original value."), Text);
                        return;
                    }
                    var checks = new List<CheckBox>();
                    DialogResult r;
                    using (var f = Dialogs.Restore(d.Restore, checks))
                    {
                        f.Shown += delegate { PreviewReady(); };
                        r = f.ShowDialog(this);
                    }
                    // Dialogs.Restore fills checks in the same order as d.Restore, so index i
                    // pairs each item with its checkbox.
                    var items = d.Restore.Where((it, i) => checks[i].Checked).ToList();
                    if (r != DialogResult.OK || items.Count == 0) return;
                    Busy(true, L.T("Đang khôi phục…", "Restoring…"));
                    Background(delegate
                    {
                        if (Core.Restore(items)) Core.RestartNic(d.Net);
                        Diagnosis d2 = Core.Diagnose();
                        Ui(delegate { ShowDiagnosis(d2); Busy(false, L.T("Đã khôi phục các mục đã chọn.", "The selected items were restored.")); });
                    });
                });
            });
        }

        // ===== Chế độ chơi game =====

        /// <summary>Luồng theo dõi: vài giây một lần, bật / tắt chế độ chơi game theo game được tick.</summary>
        void Watch()
        {
            // Simulation turns game mode on for Simulate seconds with no process ids, turns it
            // off, waits, counts one preview wait, and then falls through to the normal loop.
            if (opt.Simulate > 0)
            {
                // Picks the active game whose process matches --game, or else the first active
                // game; with none, game mode is skipped but the preview wait is still counted.
                GameDef def = GameList.FindByProc(GameList.Active, opt.ChartGame ?? "") ?? GameList.Active.FirstOrDefault();
                if (def != null)
                {
                    lock (gameLock) GameOn(new RunningGame { Def = def, Pids = new int[0] });
                    Thread.Sleep(opt.Simulate * 1000);
                    lock (gameLock) if (game != null) GameOff();
                }
                // Cho luồng đo kịp kết thúc phiên và hiện lời khuyên trước khi chụp.
                Thread.Sleep(2500);
                Ui(PreviewReady);
            }
            while (true)
            {
                try
                {
                    // The whole check runs under gameLock, so GameOn and GameOff from here cannot
                    // interleave with Quit or OnFormClosed.
                    lock (gameLock)
                    {
                        if (game == null)
                        {
                            RunningGame g = GameList.Running();
                            // Nhiều game cùng chạy: --game chọn game có tiến trình đó.
                            if (g != null && opt.ChartGame != null)
                                g = GameList.RunningAll().FirstOrDefault(x => GameList.FindByProc(new[] { x.Def }, opt.ChartGame) != null) ?? g;
                            if (g != null) GameOn(g);
                        }
                        else if (!GameList.IsRunning(game)) GameOff();
                    }
                }
                catch { }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Always called under gameLock; game is set before renew, so Measure sees a changed game
        /// when it reads the raised flag.
        /// </summary>
        void GameOn(RunningGame g)
        {
            game = g;
            pausedSvcs = Core.StopServices();
            pausedApps = Core.SuspendApps();
            Bitmap icon = GameList.Icon(g);
            // Names are de-duplicated because several suspended ids can share a name; for example,
            // services [A] with apps {101:x, 102:x} shows "A, x".
            var paused = pausedSvcs.Concat(pausedApps.Values.Distinct()).ToList();
            Ui(delegate
            {
                gameIcon.Image = icon; gameIcon.Visible = icon != null;
                gameLabel.ForeColor = Theme.Good;
                gameLabel.Text = L.F(L.T("Chế độ chơi game: {0} — đã tạm dừng: {1}", "Game mode: {0} — paused: {1}"), g.Def.Name,
                    paused.Count == 0 ? L.T("không có gì", "nothing") : string.Join(", ", paused));
            });
            renew = true;   // phiên đo mới cho game
        }

        /// <summary>Khởi động lại đúng những dịch vụ và tiếp tục đúng những tiến trình đã dừng.</summary>
        void GameOff()
        {
            Core.StartServices(pausedSvcs);
            Core.ResumeApps(pausedApps.Keys);
            // Fresh empty lists mean a second GameOff does not restart or resume anything again.
            pausedSvcs = new List<string>();
            pausedApps = new Dictionary<int, string>();
            // Cleared before renew is raised, so Measure starts a non-game session and writes
            // advice for the game that ended.
            game = null;
            Ui(GameIdle);
            renew = true;
        }

        void GameIdle()
        {
            gameIcon.Visible = false;
            gameLabel.ForeColor = Theme.Muted;
            gameLabel.Text = L.T("Chế độ chơi game tự bật khi một game được tick đang chạy.", "Game mode kicks in when a ticked game is running.");
        }

        // ===== Biểu đồ =====

        /// <summary>Luồng đo: tạo phiên khi cần, Tick mỗi giây, giữ mẫu cho biểu đồ và CSV.</summary>
        void Measure()
        {
            // s and sg are owned by this thread: the session being ticked and the game it was
            // created for.
            GameSession s = null;
            RunningGame sg = null;
            while (true)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // sg == game: GameOn đặt game trước renew, nên phiên hiện tại đã là của game đó
                    if (s == null || renew && sg != game)
                    {
                        renew = false;
                        // Advice is written only when a game session ends, and it is based on the
                        // session being replaced.
                        if (s != null && sg != null) { string a = Advice(s, sg); Ui(() => advice.Text = a); }
                        sg = game;
                        // The region is read when the session starts; a null target means the name
                        // did not resolve, which the chart note reports.
                        ServerTarget t = ServerTarget.Region(region);
                        NetInfo net = Core.Net();
                        s = new GameSession(net == null ? null : net.Gateway, t);
                        // Published so that PickRegion and FindGameServer act on the current
                        // session.
                        session = s;
                        Ui(delegate { ResetPicker(); chartNote.Text = t == null ? NoResolve(region) : ""; });
                        // Copied into locals so the search keeps this session and game even after
                        // s and sg are reassigned on later passes.
                        if (sg != null) { GameSession gs = s; RunningGame g = sg; Background(() => FindGameServer(gs, g)); }
                    }
                    Sample smp = s.Tick();
                    lock (samples) samples.Add(smp);
                    string st = Stats(s);
                    Ui(delegate { chartStats.Text = st; if (chartPage.Visible) DrawChart(); });
                }
                catch { }
                // Keeps a one-second pace: a pass that took 300 ms sleeps 700 ms, and one over
                // 1000 ms does not sleep.
                Thread.Sleep(Math.Max(0, 1000 - (int)sw.ElapsedMilliseconds));
            }
        }

        static string NoResolve(int i)
        {
            // Row i of Config.Regions gives the label first and the value shown in parentheses
            // second.
            return L.F(L.T("Không phân giải được tên của {0} ({1}); vẫn đo máy chủ cũ.", "{0} ({1}) does not resolve; still measuring the previous server."), Config.Regions[i][0], Config.Regions[i][1]);
        }

        /// <summary>
        /// Callable from any thread, because the label change is posted through Ui.
        /// </summary>
        void Note(string text) { Ui(() => chartNote.Text = text); }

        void PickRegion()
        {
            if (picking) return;
            int i = picker.SelectedIndex;
            // The game-server item sits past the regions, so choosing it switches the current
            // session back to gameServer at once on the UI thread.
            if (i >= Config.Regions.Length) { GameSession gs = session; if (gs != null) gs.SetTarget(gameServer); chartNote.Text = ""; return; }
            Background(delegate
            {
                ServerTarget t = ServerTarget.Region(i);
                if (t == null) { Note(NoResolve(i)); return; }
                // Only a region that resolves becomes the region for later sessions; on failure
                // the picker still shows the failed choice.
                region = i;
                GameSession s = session;
                if (s != null) s.SetTarget(t);
                Note("");
            });
        }

        /// <summary>Chọn lại khu vực trong picker; t là máy chủ game thì thêm mục "máy chủ game".</summary>
        void ResetPicker(ServerTarget t = null)
        {
            picking = true;
            while (picker.Items.Count > Config.Regions.Length) picker.Items.RemoveAt(picker.Items.Count - 1);
            if (t != null) picker.Items.Add(t.Label + "  " + t.Server);
            // Measure calls this with no target at each new session, which drops the game item and
            // reselects the current region.
            picker.SelectedIndex = t != null ? picker.Items.Count - 1 : region;
            picking = false;
        }

        /// <summary>Máy chủ game cho phiên s: --server, hoặc ServerFinder theo PID của game.</summary>
        void FindGameServer(GameSession s, RunningGame g)
        {
            IPAddress ip = null;
            // A valid --server address skips the search loop entirely, because ip is already set.
            if (opt.Server != null && !IPAddress.TryParse(opt.Server, out ip))
            {
                Note(L.F(L.T("--server {0}: không phải địa chỉ IP; vẫn đo khu vực.", "--server {0}: not an IP address; still measuring the region."), opt.Server));
                return;
            }
            // Retries until a server is found, the session is replaced, or the game changes, so a
            // stale search ends on its own.
            while (ip == null && session == s && game == g)
            {
                bool ok; int owner;
                ip = ServerFinder.FindServer(g.Pids, 10000, out ok, out owner);
                // ok false means detection cannot run at all, so the search stops instead of
                // retrying.
                if (!ok) { Note(L.T("Không dò được máy chủ game trên máy này (cần Windows 64-bit, quyền Admin); vẫn đo khu vực.", "Game server detection cannot run here (needs 64-bit Windows, admin rights); still measuring the region.")); return; }
                if (ip == null) Note(L.T("Chưa thấy lưu lượng tới máy chủ game; đang thử lại…", "No game server traffic yet; trying again…"));
            }
            if (ip == null) return;
            ServerTarget t = ServerTarget.Game(ip);
            if (t == null) { Note(L.F(L.T("Máy chủ game {0} không trả lời; vẫn đo khu vực.", "The game server {0} does not answer; still measuring the region."), ip)); return; }
            // Also stored in gameServer so that PickRegion can return to it later.
            s.SetTarget(gameServer = t);
            Ui(delegate { ResetPicker(t); chartNote.Text = ""; });
        }

        static string Stats(GameSession s)
        {
            List<double> srv = s.AllSrv.OrderBy(x => x).ToList();
            // Nearest-rank 90th percentile on the sorted server pings; for example, 10 values use
            // index 8 (the 9th), and a single value uses index 0.
            string p90 = srv.Count == 0 ? "—" : L.N(srv[(int)Math.Ceiling(srv.Count * 0.9) - 1], "0") + " ms";
            // For example, 3 lost of 200 reads "1.5% (3/200)".
            string loss = s.SrvTotal == 0 ? "—" : L.N(100.0 * s.SrvLost / s.SrvTotal, "0.0") + "% (" + s.SrvLost + "/" + s.SrvTotal + ")";
            ServerTarget t = s.Target;
            return L.F(L.T("Giật — {0}     p90: {1}     Mất gói: {2}     Đang đo: {3}", "Spikes — {0}     p90: {1}     Loss: {2}     Measuring: {3}"),
                string.Join("  ", Enumerable.Range(0, 3).Select(i => GameSession.CauseShort(i) + " " + s.Spikes[i])), p90, loss,
                t == null ? "—" : t.IsGame ? t.Label + " " + t.Server : t.Label);
        }

        /// <summary>Lời khuyên khi phiên game kết thúc: theo chặng có nhiều lần giật nhất.</summary>
        internal static string Advice(GameSession s, RunningGame g)
        {
            if (s.TotalSpikes == 0) return L.F(L.T("{0}: không có lần giật nào trong phiên chơi.", "{0}: no lag spikes during the session."), g.Def.Name);
            // IndexOf returns the first maximum, so ties go to the lowest cause; for example,
            // spike counts {4, 4, 1} give cause 0.
            int worst = Array.IndexOf(s.Spikes, s.Spikes.Max());
            return L.F(L.T("{0}: giật nhiều nhất do {1}. {2}", "{0}: most spikes came from {1}. {2}"), g.Def.Name, GameSession.CauseName(worst), GameSession.Advice(worst));
        }

        /// <summary>Vẽ 5 phút gần nhất: máy chủ, modem, nhà mạng, mốc; giật tô theo màu chặng.</summary>
        void DrawChart()
        {
            int w = chart.Width, h = chart.Height;
            // Too small to fit the axis margins, so the current image is left unchanged.
            if (w < 80 || h < 60) return;
            List<Sample> pts;
            // The last 300 samples at about one per second give the five-minute window that the X
            // mapping assumes.
            lock (samples) pts = samples.Skip(Math.Max(0, samples.Count - 300)).ToList();
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            using (var small = new Font("Segoe UI", 8.5F))
            {
                g.Clear(Theme.Card);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                const int left = 48, top = 28, bottom = 20;
                // The scale is at least 50 ms plus 15% headroom; for example, a peak of 80 gives a
                // top of 92.
                double max = 50;
                // A null value compares false in v > max, so lost samples never affect the scale.
                foreach (Sample s in pts) foreach (double? v in new[] { s.Srv, s.Modem, s.Isp, s.Baseline }) if (v > max) max = v.Value;
                max *= 1.15;
                DateTime now = pts.Count == 0 ? DateTime.Now : pts[pts.Count - 1].Time;
                // Anchored to the newest sample rather than the clock: it sits at w − 10 and a
                // sample 300 s older sits at the left margin of 48.
                Func<DateTime, float> X = t => (float)(w - 10 - (now - t).TotalSeconds / 300 * (w - 10 - left));
                Func<double, float> Y = v => (float)(h - bottom - v / max * (h - bottom - top));
                using (var grid = new Pen(Theme.Grid))
                using (var muted = new SolidBrush(Theme.Muted))
                    for (int i = 0; i <= 4; i++)
                    {
                        double v = max * i / 4;
                        g.DrawLine(grid, left, Y(v), w - 10, Y(v));
                        g.DrawString(L.N(v, "0"), small, muted, 4, Y(v) - 8);
                    }
                // Giật: vạch dọc theo màu chặng của lần giật đó.
                int cause = 2;
                foreach (Sample s in pts)
                {
                    if (s.NewSpikeCause >= 0) cause = s.NewSpikeCause;
                    if (!s.Spike) continue;
                    using (var b = new SolidBrush(Color.FromArgb(90, CauseColors[cause]))) g.FillRectangle(b, X(s.Time) - 2, top, 4, h - bottom - top);
                }
                // The server series is drawn last with a thicker pen, so it stays on top of the
                // others.
                var series = new[] {
                    Tuple.Create(Theme.Muted, (Func<Sample, double?>)(s => s.Baseline), L.T("mốc", "baseline")),
                    Tuple.Create(Theme.Good, (Func<Sample, double?>)(s => s.Modem), "modem"),
                    Tuple.Create(Theme.Warn, (Func<Sample, double?>)(s => s.Isp), L.T("nhà mạng", "ISP")),
                    Tuple.Create(Theme.Accent, (Func<Sample, double?>)(s => s.Srv), L.T("máy chủ", "server")),
                };
                float lx = left;
                foreach (var se in series)
                {
                    using (var pen = new Pen(se.Item1, se.Item1 == Theme.Accent ? 2f : 1.3f))
                    using (var br = new SolidBrush(se.Item1))
                    {
                        PointF? last = null;
                        foreach (Sample s in pts)
                        {
                            double? v = se.Item2(s);
                            // A null value breaks the line, leaving a gap where that leg lost its
                            // packet.
                            var p = v == null ? (PointF?)null : new PointF(X(s.Time), Y(v.Value));
                            if (p != null && last != null) g.DrawLine(pen, last.Value, p.Value);
                            last = p;
                        }
                        g.DrawLine(pen, lx, 12, lx + 16, 12);
                        g.DrawString(se.Item3, small, br, lx + 20, 4);
                        // Legend entries flow left to right along the top, each one moved along by
                        // its measured text width.
                        lx += 40 + g.MeasureString(se.Item3, small).Width;
                    }
                }
                for (int i = 0; i < 3; i++)
                    using (var br = new SolidBrush(CauseColors[i]))
                    {
                        string c = L.T("giật: ", "spike: ") + GameSession.CauseShort(i);
                        g.FillRectangle(br, lx, 7, 10, 10);
                        g.DrawString(c, small, br, lx + 14, 4);
                        lx += 30 + g.MeasureString(c, small).Width;
                    }
            }
            Image old = chart.Image;
            chart.Image = bmp;
            // The old bitmap is disposed only after the swap, so the ImageBox never paints an
            // image that has already been disposed.
            if (old != null) old.Dispose();
        }

        void ExportCsv()
        {
            List<Sample> copy;
            // A snapshot is taken under the lock before the modal dialog opens, so the measuring
            // thread is not blocked while the user picks a file.
            lock (samples) copy = samples.ToList();
            using (var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "QualeTor-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A UTF8Encoding constructed with true writes a byte-order mark; write errors are
                // shown rather than thrown.
                try { File.WriteAllText(dlg.FileName, Csv(copy), new UTF8Encoding(true)); }
                catch (Exception e) { MessageBox.Show(this, e.Message, Text); }
            }
        }

        /// <summary>Một dòng mỗi mẫu: giờ, nhãn, máy chủ, modem, nhà mạng, máy chủ, mốc (ms, trống nếu mất), giật, chặng.</summary>
        internal static string Csv(IEnumerable<Sample> list)
        {
            var sb = new StringBuilder("time,label,server,modem_ms,isp_ms,server_ms,baseline_ms,spike,cause\r\n");
            // Up to two decimals in invariant culture, for example 12.345 becomes "12.35"; a lost
            // sample gives an empty cell.
            Func<double?, string> ms = v => v == null ? "" : v.Value.ToString("0.##", CultureInfo.InvariantCulture);
            // Wraps text in quotes and doubles any inner quote, so a"b becomes "a""b"; null
            // becomes "".
            Func<string, string> q = t => "\"" + (t ?? "").Replace("\"", "\"\"") + "\"";
            // The cause carries forward exactly as in DrawChart, and is written only on spike
            // rows.
            int cause = 2;
            foreach (Sample s in list)
            {
                if (s.NewSpikeCause >= 0) cause = s.NewSpikeCause;
                sb.Append(s.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',').Append(q(s.Label)).Append(',').Append(q(s.ServerName))
                  .Append(',').Append(ms(s.Modem)).Append(',').Append(ms(s.Isp)).Append(',').Append(ms(s.Srv)).Append(',').Append(ms(s.Baseline))
                  .Append(',').Append(s.Spike ? "1" : "0").Append(',').Append(s.Spike ? q(GameSession.CauseShort(cause)) : "").Append("\r\n");
            }
            return sb.ToString();
        }
    }
}
