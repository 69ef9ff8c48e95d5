/*
 * Builds the app's modal WinForms dialogs: the notice, the terms of use, the support page, the
 * restore-settings picker and the game list editor. Each public builder creates and returns a Form
 * without showing it, so the caller shows and disposes it and reads the DialogResult. The builders
 * share a few helpers. MakeDialog makes an auto-sizing window, Body makes a one-column panel, and
 * Add stacks controls into that panel in call order. Results leave either through the caller's
 * CheckBox list (Restore) or by writing GameList when Save is clicked (Games). The only state kept
 * between calls is the cached support image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace QualeTor
{
    // Lưu ý / Điều khoản / Ủng hộ / Khôi phục cài đặt gốc / Danh sách game.
    internal static class Dialogs
    {
        /// <summary>
        /// Cache filled on the first successful DonateImage call. It stays null if the resource is
        /// missing or fails to load, so later calls try again.
        /// </summary>
        static Image donateImage;

        // -- khung dialog ------------------------------------------------
        static Form MakeDialog(string title)
        {
            // The form sizes itself to its content (AutoSize with GrowAndShrink) and scales from a
            // 96-DPI design base. Callers therefore never set a size, only add a body panel.
            return new Form
            {
                Text = title,
                AutoScaleDimensions = new SizeF(96, 96), AutoScaleMode = AutoScaleMode.Dpi, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg, ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 10F), Padding = new Padding(22, 18, 22, 18),
            };
        }

        /// <summary>
        /// Single-column, auto-sizing panel that holds every control of a dialog. It sits at the
        /// same offset (22, 18) as the form's padding.
        /// </summary>
        static TableLayoutPanel Body()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), Location = new Point(22, 18),
            };
        }

        /// <summary>
        /// Setting MaximumSize to (width, 0) on an AutoSize label makes the text wrap at width
        /// pixels and grow downward with no height limit. UseMnemonic is false so an '&amp;' in the
        /// text shows as itself. A null font keeps the font inherited from the dialog.
        /// </summary>
        internal static Label Para(string text, Color color, Font font, int width)
        {
            var l = new Label
            {
                Text = text, AutoSize = true, UseMnemonic = false, ForeColor = color,
                MaximumSize = new Size(width, 0), Margin = new Padding(0, 0, 0, 10),
            };
            if (font != null) l.Font = font;
            return l;
        }

        /// <summary>
        /// Appends a new AutoSize row and puts the control in column 0 of that row. The order of
        /// Add calls is therefore the top-to-bottom order on screen. Setting RowCount from
        /// RowStyles.Count keeps the two counts equal.
        /// </summary>
        static void Add(TableLayoutPanel t, Control c)
        {
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowCount = t.RowStyles.Count;
            t.Controls.Add(c, 0, t.RowCount - 1);
        }

        /// <summary>
        /// Flat, borderless button with white text on the given color. It is at least 110×36 and
        /// grows with its text.
        /// </summary>
        internal static Button DialogButton(string text, Color back)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, MinimumSize = new Size(110, 36),
                Padding = new Padding(12, 0, 12, 0), BackColor = back, ForeColor = Color.White,
                UseVisualStyleBackColor = false, Margin = new Padding(0, 6, 0, 0),
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        // -- cảnh báo ----------------------------------------------------
        public static Form Notice()
        {
            // Uses the 520-pixel wrap width for every paragraph so the warning lines up with the
            // text above it. The caller shows the form and gets OK from the "Got it" button.
            var f = MakeDialog(L.T("Lưu ý", "Notice"));
            var body = Body();
            Add(body, Para(L.T("Đây là phần mềm tối ưu mạng trên máy tính",
                               "This is a PC network optimizer"), Theme.Text,
                new Font("Segoe UI", 13F, FontStyle.Bold), 520));
            Add(body, Para(L.T("Hạ Ping sửa các cài đặt làm tăng ping ngay trên máy bạn (Fast Startup, chế độ tiết kiệm điện của card mạng, PCIe ASPM) và tạm dừng những thứ chiếm mạng khi chơi (Windows Update, app đồng bộ, tải ngầm…), giúp máy đạt mức ping thấp nhất mà đường truyền cho phép. Dùng được cho mọi game online: VALORANT, Liên Minh Huyền Thoại, CS2, PUBG, FC Online… và game bạn tự thêm.",
                               "QualeTor fixes settings on your PC that add latency (Fast Startup, network adapter power saving, PCIe ASPM) and pauses things that eat bandwidth while you play (Windows Update, sync apps, background downloads…), so your PC reaches the lowest ping your connection allows. Works for any online game: VALORANT, League of Legends, CS2, PUBG, FC Online… and games you add yourself."), Theme.Text, null, 520));
            Add(body, Para(L.T("Đây KHÔNG phải phần mềm giảm ping bằng định tuyến như ExitLag, NoPing, WTFast… Phần mềm không thay đổi đường đi của dữ liệu, nên không thể làm ping thấp hơn giới hạn của nhà mạng và khoảng cách tới server.",
                               "This is NOT a routing-based ping reducer like ExitLag, NoPing or WTFast. It does not change how your data travels, so it cannot push ping below the limit set by your ISP and the distance to the server."),
                Theme.Warn, new Font("Segoe UI", 10F, FontStyle.Bold), 520));
            Add(body, Para(L.T("•  Khi hạ ping, mạng sẽ ngắt khoảng 5–10 giây (khởi động lại card mạng) — đừng bấm khi đang trong trận.\n•  Các mục \"Sửa vĩnh viễn\" thay đổi cài đặt Windows / card mạng; có thể đưa về như cũ bất cứ lúc nào bằng nút \"Khôi phục cài đặt gốc\".\n•  Biểu đồ đo ping tới máy chủ của game bạn đang chơi (hoặc khu vực bạn chọn); bảng Trước / Sau đo tới Singapore và Hong Kong.\n•  Không thu thập dữ liệu cá nhân. Để biết máy chủ game, phần mềm chỉ xem game đang kết nối tới địa chỉ nào ngay trên máy bạn. Kết nối ra ngoài duy nhất là các lần đo ping (tới server AWS và máy chủ game).\n•  Phần mềm miễn phí, cung cấp nguyên trạng, không kèm bảo hành.",
                               "•  Fixing ping disconnects the network for about 5–10 seconds (adapter restart) — don't use it during a match.\n•  \"Permanent fixes\" change Windows / network adapter settings; you can put them back anytime with the \"Restore original settings\" button.\n•  The chart measures the server of the game you're playing (or the region you pick); the Before / After table measures Singapore and Hong Kong.\n•  No personal data is collected. To find the game server, the app only looks at which address the game connects to, locally on your PC. The only outside connections are ping measurements (to AWS servers and the game server).\n•  Free software, provided as is, without warranty."),
                Theme.Muted, null, 520));

            // links + nút
            var linkRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            // The terms view opens as a nested modal dialog owned by this notice. The using block
            // disposes it once it closes.
            var lnkTerms = Link(L.T("Điều khoản sử dụng", "Terms of use"));
            lnkTerms.LinkClicked += delegate { using (var t = Terms(false)) t.ShowDialog(f); };
            var lnkAbout = Link(L.T("Liên hệ tác giả (Facebook)", "Contact the author (Facebook)"));
            lnkAbout.LinkClicked += delegate { OpenUrl("https://profile.example/author/"); };
            lnkAbout.Margin = new Padding(18, 0, 0, 0);
            linkRow.Controls.Add(lnkTerms);
            linkRow.Controls.Add(lnkAbout);
            Add(body, linkRow);

            // The button is also the AcceptButton, so Enter closes the notice with OK.
            var ok = DialogButton(L.T("Đã hiểu", "Got it"), Theme.Accent);
            ok.DialogResult = DialogResult.OK;
            Add(body, ok);
            f.Controls.Add(body);
            f.AcceptButton = ok;
            return f;
        }

        /// <summary>
        /// Link styled with the theme accent, underlined only on hover, with no margin so the
        /// caller can set spacing.
        /// </summary>
        static LinkLabel Link(string text)
        {
            return new LinkLabel
            {
                Text = text, AutoSize = true, LinkColor = Theme.Accent,
                ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0),
            };
        }

        /// <summary>
        /// Wraps the URL in quotes for explorer.exe. If that launch throws, it tries Process.Start
        /// on the bare URL. A second failure is swallowed, so a link click never raises an error.
        /// </summary>
        public static void OpenUrl(string url)
        {
            try
            {
                // qua explorer để đi qua trình duyệt mặc định cả khi app chạy Administrator
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = true });
            }
            catch
            {
                try { Process.Start(url); } catch { }
            }
        }

        // -- Điều khoản ---------------------------------------------------
        public static Form Terms(bool firstRun)
        {
            // With firstRun true the dialog has no parent to center on, so it appears in the
            // taskbar and centers on the screen.
            var f = MakeDialog(L.T("Điều khoản sử dụng — Hạ Ping", "Terms of use — QualeTor"));
            if (firstRun) { f.ShowInTaskbar = true; f.StartPosition = FormStartPosition.CenterScreen; }
            var body = Body();

            Add(body, Para(L.T("Điều khoản sử dụng", "Terms of use"), Theme.Text, new Font("Segoe UI", 13F, FontStyle.Bold), 600));
            if (firstRun)
            {
                // The link text is in the other language, and clicking it closes the dialog with
                // Retry. The caller can tell a language switch apart from agreeing (OK) and
                // refusing (Cancel).
                var switchLink = Link(L.T("Read in English", "Đọc bằng tiếng Việt"));
                switchLink.Margin = new Padding(0, 0, 0, 8);
                switchLink.LinkClicked += delegate { f.DialogResult = DialogResult.Retry; };
                Add(body, switchLink);
            }
            Add(body, Para(firstRun
                ? L.T("Vui lòng đọc và đồng ý với các điều khoản dưới đây trước khi sử dụng Hạ Ping.",
                      "Please read and accept the terms below before using QualeTor.")
                : L.T("Các điều khoản bạn đã đồng ý khi bắt đầu sử dụng Hạ Ping.",
                      "The terms you accepted when you started using QualeTor."),
                Theme.Muted, null, 600));

            // Read-only rich text box fixed at 600×330 with a vertical scrollbar. The long terms
            // text scrolls inside it instead of stretching the dialog.
            var box = new RichTextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 9.75F), Size = new Size(600, 330), ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false, Margin = new Padding(0, 0, 0, 8), TabStop = false,
            };
            var bold = new Font("Segoe UI", 10F, FontStyle.Bold);
            // AppendText uses the current selection formatting. The heading is appended after
            // switching to bold Text color, then the body after switching back to the box font in
            // Muted color. Each section ends with a blank line.
            Action<string, string> add = delegate(string heading, string text)
            {
                box.SelectionFont = bold; box.SelectionColor = Theme.Text;
                box.AppendText(heading + "\n");
                box.SelectionFont = box.Font; box.SelectionColor = Theme.Muted;
                box.AppendText(text + "\n\n");
            };
            add(L.T("1. Phần mềm miễn phí", "1. Free software"),
                L.T("Hạ Ping được phát hành hoàn toàn miễn phí. Bạn không phải trả bất kỳ khoản phí nào để tải, cài đặt hay sử dụng. Việc ủng hộ tác giả là hoàn toàn tự nguyện và không mở khoá thêm tính năng nào.",
                    "QualeTor is released completely free of charge. You don't pay anything to download, install or use it. Supporting the author is entirely voluntary and does not unlock any extra features."));
            add(L.T("2. Không thu thập thông tin", "2. No data collection"),
                L.T("Phần mềm không thu thập, lưu trữ hay gửi thông tin cá nhân của bạn tới bất kỳ đâu. Kết nối ra ngoài duy nhất là các lần đo ping (tới máy chủ AWS và máy chủ game). Để biết máy chủ game, phần mềm chỉ xem game đang kết nối tới địa chỉ nào ngay trên máy bạn. File log (nếu bạn bật) chỉ được lưu trên máy của bạn.",
                    "The software does not collect, store or send your personal information anywhere. The only outside connections are ping measurements (to AWS servers and the game server). To find the game server, it only looks at which address the game connects to, locally on your PC. Log files (if you turn them on) are stored only on your PC."));
            add(L.T("3. Không chứa mã độc", "3. No malware"),
                L.T("Phần mềm không chứa virus, mã độc, quảng cáo, phần mềm gián điệp hay đào tiền ảo. Một số phần mềm diệt virus có thể cảnh báo nhầm vì phần mềm cần quyền Admin và thay đổi cài đặt mạng. Chỉ nên tải phần mềm từ nguồn chính thức của tác giả: bản tải từ nơi khác có thể đã bị người khác chỉnh sửa, và tác giả không chịu trách nhiệm cho các bản đó.",
                    "The software contains no viruses, malware, ads, spyware or crypto miners. Some antivirus tools may flag it by mistake because it needs admin rights and changes network settings. Only download it from the author's official source: copies from elsewhere may have been modified by others, and the author is not responsible for them."));
            add(L.T("4. Phần mềm làm gì trên máy bạn", "4. What the software does on your PC"),
                L.T("Đây là phần mềm tối ưu mạng trên máy tính, không phải phần mềm giảm ping bằng định tuyến (như ExitLag, NoPing, WTFast…). Phần mềm thay đổi một số cài đặt Windows và card mạng (có thể đưa về như cũ bằng nút \"Khôi phục cài đặt gốc\") và tạm dừng Windows Update / app đồng bộ khi bạn chơi game. Phần mềm không đọc, ghi hay can thiệp vào bộ nhớ và dữ liệu của game.",
                    "This is a PC network optimizer, not a routing-based ping reducer (like ExitLag, NoPing, WTFast…). It changes some Windows and network adapter settings (which can be put back with \"Restore original settings\") and pauses Windows Update / sync apps while you play. It does not read, write or interfere with game memory or game data."));
            add(L.T("5. Bản quyền và sao chép", "5. Copyright and copying"),
                L.T("Hạ Ping thuộc bản quyền của tác giả NGUYEN VAN AN. Bạn được phép chia sẻ miễn phí bản gốc, nguyên vẹn của phần mềm cho người khác. Nghiêm cấm sao chép, chỉnh sửa, dịch ngược, đóng gói lại, gắn tên khác, bán hoặc thu phí dưới mọi hình thức khi chưa được tác giả đồng ý. Người sao chép, phát tán trái phép phải hoàn toàn tự chịu trách nhiệm trước pháp luật về hành vi của mình.",
                    "QualeTor is copyrighted by its author, NGUYEN VAN AN. You may share the original, unmodified software with others free of charge. Copying, modifying, decompiling, repackaging, rebranding, selling or charging for it in any form without the author's permission is prohibited. Anyone who copies or distributes it without permission is fully responsible for their actions under the law."));
            add(L.T("6. Miễn trừ trách nhiệm", "6. Disclaimer"),
                L.T("Phần mềm được cung cấp \"nguyên trạng\", không kèm bất kỳ bảo hành nào. Mức ping thực tế phụ thuộc vào nhà mạng, đường truyền và máy chủ game. Tác giả không chịu trách nhiệm cho bất kỳ thiệt hại nào phát sinh từ việc sử dụng phần mềm; bạn tự chịu trách nhiệm khi sử dụng.",
                    "The software is provided \"as is\", without any warranty. Actual ping depends on your ISP, your connection and the game server. The author is not liable for any damage arising from using the software; you use it at your own risk."));
            add(L.T("7. Đồng ý", "7. Acceptance"),
                L.T("Khi bấm \"Tôi đồng ý\", bạn xác nhận đã đọc, hiểu và đồng ý với toàn bộ điều khoản trên. Nếu không đồng ý, vui lòng thoát và xoá phần mềm.",
                    "By clicking \"I agree\", you confirm that you have read, understood and accepted all of the terms above. If you don't agree, please exit and delete the software."));
            // Appending leaves the caret at the end. Moving it to 0 and scrolling makes the box
            // open at section 1.
            box.SelectionStart = 0; box.ScrollToCaret();
            Add(body, box);

            var contact = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            var lbl = new Label
            {
                Text = L.T("Liên hệ tác giả:", "Contact the author:"), AutoSize = true, ForeColor = Theme.Muted,
                Margin = new Padding(0, 0, 6, 0),
            };
            var fb = Link("profile.example/author");
            fb.LinkClicked += delegate { OpenUrl("https://profile.example/author/"); };
            contact.Controls.Add(lbl);
            contact.Controls.Add(fb);
            Add(body, contact);

            if (firstRun)
            {
                var agree = DialogButton(L.T("Tôi đồng ý", "I agree"), Theme.Accent);
                agree.DialogResult = DialogResult.OK;
                agree.Enabled = false;
                var chk = new CheckBox
                {
                    Text = L.T("Tôi đã đọc và đồng ý với các điều khoản trên", "I have read and accept the terms above"),
                    AutoSize = true, ForeColor = Theme.Text, Cursor = Cursors.Hand,
                    Margin = new Padding(0, 2, 0, 4),
                };
                // The Border color stands in for a disabled look because the flat button's
                // BackColor would otherwise stay Accent while disabled.
                agree.BackColor = Theme.Border;
                chk.CheckedChanged += delegate { agree.Enabled = chk.Checked; agree.BackColor = chk.Checked ? Theme.Accent : Theme.Border; };
                Add(body, chk);
                var refuse = Secondary(L.T("Không đồng ý (thoát)", "I don't agree (exit)"));
                refuse.DialogResult = DialogResult.Cancel;
                Add(body, ButtonRow(agree, refuse));
                f.CancelButton = refuse;
                // Focus goes to the checkbox on Shown, after the form exists. Setting it earlier
                // would have no effect.
                f.Shown += delegate { chk.Focus(); };
            }
            else
            {
                // Read-only view: one Close button acts as both AcceptButton and CancelButton, so
                // Enter and Esc both close with OK.
                var close = DialogButton(L.T("Đóng", "Close"), Theme.Accent);
                close.DialogResult = DialogResult.OK;
                Add(body, close);
                f.AcceptButton = close; f.CancelButton = close;
            }
            f.Controls.Add(body);
            return f;
        }

        // -- Ủng hộ tác giả ----------------------------------------------
        static Image DonateImage()
        {
            // Returns the cached image when present. Otherwise it loads the PNG from the
            // assembly's manifest resource, keeps a Bitmap copy, and ignores any error, returning
            // null.
            if (donateImage != null) return donateImage;
            try
            {
                using (Stream s = typeof(Dialogs).Assembly.GetManifestResourceStream("QualeTor.donate_qr.png"))
                {
                    if (s != null)
                        using (Image orig = Image.FromStream(s))
                            donateImage = new Bitmap(orig);     // sao lại để không giữ stream
                }
            }
            catch { }
            return donateImage;
        }

        /// <summary>
        /// Builds the support page with the optional QR image, a bank detail grid with a copy
        /// button, and contact and Close controls. It writes no shared state.
        /// </summary>
        public static Form Donate()
        {
            var f = MakeDialog(L.T("Ủng hộ tác giả", "Support the author"));
            var body = Body();
            Add(body, Para(L.T("Ủng hộ tác giả", "Support the author"), Theme.Text,
                new Font("Segoe UI", 13F, FontStyle.Bold), 420));
            Add(body, Para(L.T("Phần mềm hoàn toàn miễn phí. Nếu thấy hữu ích, bạn có thể ủng hộ tác giả bằng cách chuyển khoản hoặc quét mã VietQR bằng app ngân hàng:",
                               "This software is completely free. If it helped you, you can support the author by bank transfer or by scanning the VietQR code with a Vietnamese banking app:"),
                Theme.Muted, null, 420));

            Image qr = DonateImage();
            // When the image is missing the QR box is simply left out and the rest of the page
            // still shows.
            if (qr != null)
            {
                const int qrW = 320;
                // Height is scaled to keep the image's aspect ratio at a width of 320. For
                // example, a 400×500 image gives 320 × 500 / 400 = 400, so the box is 320×400. The
                // 50-pixel left margin centers it under the 420-wide text.
                var box = new ImageBox
                {
                    Image = qr, BackColor = Theme.Bg,
                    Size = new Size(qrW, (int)((float)qrW * qr.Height / qr.Width)),
                    Margin = new Padding(50, 0, 0, 10),
                };
                Add(body, box);
            }

            // Three columns: label, value and copy button. The middle column takes the remaining
            // width (Percent 100), so the button stays at the right edge of the card.
            var grid = new TableLayoutPanel
            {
                ColumnCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 6), BackColor = Theme.Card,
                Padding = new Padding(12, 8, 12, 8), Dock = DockStyle.Fill,
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            string[][] rows = {
                new[] { L.T("Ngân hàng", "Bank"), "VietinBank" },
                new[] { L.T("Chủ tài khoản", "Account name"), "NGUYEN VAN AN" },
                new[] { L.T("Số tài khoản", "Account number"), DonateInfo.Account },
            };
            // Adds one AutoSize row per entry and raises RowCount to match. Row i holds the label
            // in column 0 and the bold value in column 1.
            for (int i = 0; i < rows.Length; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                grid.RowCount = i + 1;
                grid.Controls.Add(new Label { Text = rows[i][0], AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 6, 14, 6) }, 0, i);
                grid.Controls.Add(new Label { Text = rows[i][1], AutoSize = true, ForeColor = Theme.Text,
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), Margin = new Padding(0, 5, 0, 5) }, 1, i);
            }
            var copy = new Button
            {
                Text = L.T("Sao chép", "Copy"), AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                BackColor = Theme.Bg, ForeColor = Theme.Text, UseVisualStyleBackColor = false,
                Margin = new Padding(8, 0, 0, 0),
            };
            copy.FlatAppearance.BorderColor = Theme.Border;
            // The copied text is the account-number row above. Clipboard.SetText throws if another
            // process holds the clipboard; the label then stays "Copy".
            copy.Click += delegate { try { Clipboard.SetText(DonateInfo.Account); copy.Text = L.T("Đã chép!", "Copied!"); } catch { } };
            // Column 2, row 2 is the account-number row, the third entry in rows.
            grid.Controls.Add(copy, 2, 2);
            Add(body, grid);

            Add(body, Para(L.T("Cảm ơn bạn rất nhiều!", "Thank you so much!"), Theme.Donate,
                new Font("Segoe UI", 10.5F, FontStyle.Bold), 420));
            var fb = Link(L.T("Liên hệ tác giả: profile.example/author",
                              "Contact the author: profile.example/author"));
            fb.LinkClicked += delegate { OpenUrl("https://profile.example/author/"); };
            fb.Margin = new Padding(0, 0, 0, 4);
            Add(body, fb);

            var close = DialogButton(L.T("Đóng", "Close"), Theme.Accent);
            close.DialogResult = DialogResult.OK;
            Add(body, close);
            f.Controls.Add(body);
            f.AcceptButton = close; f.CancelButton = close;
            return f;
        }

        // -- Khôi phục cài đặt gốc ---------------------------------------
        public static Form Restore(List<RestoreItem> items, List<CheckBox> checks)
        {
            // The caller passes an empty or prepared checks list, and this method appends one
            // CheckBox per item in items order. After the dialog closes, checks[i] therefore
            // belongs to items[i].
            var f = MakeDialog(L.T("Khôi phục cài đặt gốc", "Restore original settings"));
            var body = Body();
            Add(body, Para(L.T("Khôi phục cài đặt gốc", "Restore original settings"), Theme.Text,
                new Font("Segoe UI", 13F, FontStyle.Bold), 540));
            Add(body, Para(L.T("Đưa các mục đã chọn về giá trị trước khi phần mềm sửa. Nếu không có bản lưu (đã sửa bằng bản cũ của phần mềm hoặc sửa bằng tay), phần mềm dùng giá trị mặc định của Windows / driver card mạng.",
                    "Puts the selected items back to their values from before this app changed them. If there is no saved copy (fixed by an older version or by hand), Windows / network driver defaults are used."), Theme.Muted, null, 540));

            // Created before the loop so each checkbox handler can refer to it.
            var ok = DialogButton(L.T("Khôi phục", "Restore"), Theme.Accent);
            foreach (RestoreItem it in items)
            {
                // Every item starts ticked, so Restore starts enabled when items is not empty.
                var c = new CheckBox
                {
                    Text = it.Text(), AutoSize = true, UseMnemonic = false, Checked = true,
                    ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 6), Cursor = Cursors.Hand,
                };
                // Re-evaluated on every toggle over the whole checks list. Restore is disabled
                // whenever nothing is ticked, so OK always means at least one item was chosen.
                c.CheckedChanged += delegate { ok.Enabled = checks.Any(x => x.Checked); };
                checks.Add(c);
                Add(body, c);
            }

            var note = Para(L.T("Lưu ý: đây chính là các cài đặt làm ping cao sau thời gian dài dùng máy — khôi phục có thể khiến ping tăng trở lại. Đổi cài đặt card mạng sẽ mất mạng khoảng 5–10 giây.",
                    "Note: these are the settings that cause high ping after long uptime — restoring them may bring higher ping back. Changing adapter settings drops the network for about 5–10 seconds."), Theme.Warn, null, 540);
            note.Margin = new Padding(0, 8, 0, 4);
            Add(body, note);

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            ok.DialogResult = DialogResult.OK;
            ok.Margin = new Padding(0, 6, 8, 0);
            var cancel = DialogButton(L.T("Huỷ", "Cancel"), Theme.Card);
            cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = Theme.Border;
            cancel.ForeColor = Theme.Text; cancel.DialogResult = DialogResult.Cancel;
            row.Controls.Add(ok); row.Controls.Add(cancel);
            Add(body, row);

            f.Controls.Add(body);
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Focus starts on Cancel rather than Restore, because restoring can bring back high
            // ping and briefly drop the network.
            f.Shown += delegate { cancel.Focus(); };
            return f;
        }

        // -- nút nhỏ / hàng nút -----------------------------------------
        internal static Button Secondary(string text)
        {
            // Outlined variant of DialogButton, with a Card background, a one-pixel Border outline
            // and Text-colored label.
            var b = DialogButton(text, Theme.Card);
            b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Theme.Border;
            b.ForeColor = Theme.Text;
            return b;
        }

        /// <summary>
        /// Lays the buttons left to right without wrapping. Each button's margin is overwritten to
        /// (0, 6, 8, 0), which replaces any margin set earlier, such as the default from
        /// DialogButton.
        /// </summary>
        internal static FlowLayoutPanel ButtonRow(params Button[] buttons)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            foreach (Button b in buttons)
            {
                b.Margin = new Padding(0, 6, 8, 0);
                p.Controls.Add(b);
            }
            return p;
        }

        // Bỏ qua các "cửa sổ" không phải game: shell, launcher hệ thống, console, tool...
        static readonly HashSet<string> SkipProcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "ApplicationFrameHost", "TextInputHost", "SystemSettings", "ShellExperienceHost",
            "SearchHost", "StartMenuExperienceHost", "LockApp", "Taskmgr", "mmc", "conhost",
            "WindowsTerminal", "powershell", "cmd", "QualeTor",
        };

        // Chọn một app đang mở làm game. Trả về {tiêu đề, tên process} hoặc null nếu huỷ.
        static string[] PickRunning(IWin32Window owner)
        {
            // Collects one { title, process name } pair per process that has a main window with a
            // non-empty title. It leaves out this process and any name in SkipProcs, which is
            // compared without the .exe suffix and ignoring case.
            var found = new List<string[]>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                // Each Process object is disposed after inspection. A process that exits or denies
                // access mid-read throws, and the catch skips it.
                using (p)
                {
                    try
                    {
                        if (p.Id == self || p.MainWindowHandle == IntPtr.Zero) continue;
                        string title = (p.MainWindowTitle ?? "").Trim();
                        string proc = p.ProcessName;
                        if (title.Length == 0 || SkipProcs.Contains(proc)) continue;
                        // Only the first window found for a process name is kept, so two windows
                        // of one game give a single entry.
                        if (found.Any(x => string.Equals(x[1], proc, StringComparison.OrdinalIgnoreCase))) continue;
                        // Long titles are cut to 40 characters, trimmed, and given an ellipsis. A
                        // 55-character title becomes its first 40 characters plus "…".
                        if (title.Length > 40) title = title.Substring(0, 40).Trim() + "…";
                        found.Add(new[] { title, proc });
                    }
                    catch { }
                }
            }
            // Sorted by title. The list box is filled in this same order, so SelectedIndex indexes
            // found directly.
            found = found.OrderBy(x => x[0], StringComparer.CurrentCultureIgnoreCase).ToList();

            using (var d = MakeDialog(L.T("Chọn game đang mở", "Pick a running game")))
            {
                var body = Body();
                Add(body, Para(L.T("Mở game trước, rồi chọn nó trong danh sách các app đang mở:",
                                   "Start the game first, then pick it from the apps that are open:"), Theme.Muted, null, 460));
                var list = new ListBox
                {
                    Width = 460, Height = 240, BackColor = Theme.Card, ForeColor = Theme.Text,
                    BorderStyle = BorderStyle.None, IntegralHeight = false, Margin = new Padding(0, 0, 0, 8),
                };
                foreach (string[] g in found) list.Items.Add(g[0] + "   (" + g[1] + ".exe)");
                // With nothing found, a placeholder line is shown. The found.Count > 0 checks keep
                // it from ever being selectable as a result.
                if (found.Count == 0) list.Items.Add(L.T("(không có app nào đang mở cửa sổ)", "(no apps with an open window)"));
                Add(body, list);
                var pick = DialogButton(L.T("Chọn", "Select"), Theme.Accent);
                pick.DialogResult = DialogResult.OK; pick.Enabled = false;
                var cancel = Secondary(L.T("Huỷ", "Cancel"));
                cancel.DialogResult = DialogResult.Cancel;
                list.SelectedIndexChanged += delegate { pick.Enabled = found.Count > 0 && list.SelectedIndex >= 0; };
                // Setting DialogResult on a modal form closes it, so a double-click acts like
                // Select, but only when Select is enabled.
                list.DoubleClick += delegate { if (pick.Enabled) d.DialogResult = DialogResult.OK; };
                Add(body, ButtonRow(pick, cancel));
                d.Controls.Add(body);
                d.AcceptButton = pick;
                d.CancelButton = cancel;
                // Cancel, an empty list or no selection all return null. Otherwise the pair at the
                // selected index is returned.
                if (d.ShowDialog(owner) != DialogResult.OK || found.Count == 0 || list.SelectedIndex < 0) return null;
                return found[list.SelectedIndex];
            }
        }

        // -- Danh sách game ----------------------------------------------
        public static Form Games()
        {
            // Works on copies: ToList gives a new list, and disabled is a new case-insensitive
            // set. Edits reach GameList only through the Save click, so Cancel or closing the
            // window discards them.
            var custom = GameList.Custom.ToList();
            var disabled = new HashSet<string>(GameList.Disabled, StringComparer.OrdinalIgnoreCase);
            var f = MakeDialog(L.T("Danh sách game", "Game list"));
            var body = Body();
            Add(body, Para(L.T("Danh sách game", "Game list"), Theme.Text, new Font("Segoe UI", 13F, FontStyle.Bold), 460));
            Add(body, Para(L.T("Chế độ chơi game tự bật khi một game được tick đang chạy. Game của bạn chưa có thì bấm \"Thêm game\".",
                               "Game mode kicks in when a ticked game is running. If your game isn't listed, click \"Add game\"."), Theme.Muted, null, 460));

            var list = new CheckedListBox
            {
                Width = 460, Height = 290, BackColor = Theme.Card, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Margin = new Padding(0, 0, 0, 4),
            };
            // Rebuilds the whole list from the presets followed by the custom games. An item is
            // ticked unless its Id is in disabled. The item equal to sel becomes selected, which
            // fires SelectedIndexChanged and updates the Remove button. Passing null leaves
            // nothing selected.
            Action<GameDef> fill = delegate(GameDef sel)
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (GameDef g in GameList.Presets.Concat(custom))
                {
                    int i = list.Items.Add(new GameItem { Game = g }, !disabled.Contains(g.Id));
                    if (g == sel) list.SelectedIndex = i;
                }
                list.EndUpdate();
            };
            fill(null);
            // ItemCheck fires before the check state changes, so e.NewValue is used to add or
            // remove the game's Id in disabled.
            list.ItemCheck += delegate(object s, ItemCheckEventArgs e)
            {
                GameDef g = ((GameItem)list.Items[e.Index]).Game;
                if (e.NewValue == CheckState.Checked) disabled.Remove(g.Id); else disabled.Add(g.Id);
            };
            Add(body, list);

            var add = Secondary(L.T("Thêm game ▾", "Add game ▾"));
            var remove = Secondary(L.T("Xoá game tự thêm", "Remove added game"));
            remove.Enabled = false;
            // Remove is enabled only for games added by the user. Presets cannot be removed, only
            // unticked.
            list.SelectedIndexChanged += delegate
            {
                GameItem it = list.SelectedItem as GameItem;
                remove.Enabled = it != null && it.Game.Custom;
            };

            // If any existing game, preset or custom, already matches the process name, that entry
            // is re-enabled and selected instead of adding a duplicate. Otherwise a new custom
            // game is made and appended.
            Action<string, string> addGame = delegate(string name, string proc)
            {
                GameDef g = GameList.FindByProc(GameList.Presets.Concat(custom), proc);
                if (g == null) { g = GameList.MakeCustom(name, proc); custom.Add(g); }
                disabled.Remove(g.Id);
                fill(g);
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add(L.T("Chọn từ app đang mở…", "Pick from running apps…"), null, delegate
            {
                string[] pick = PickRunning(f);
                if (pick != null) addGame(pick[0], pick[1]);
            });
            // The process name is the file name without .exe. The display name is the exe's
            // ProductName when it has one, and the process name otherwise. A failure reading
            // version info keeps the process name.
            menu.Items.Add(L.T("Chọn file .exe của game…", "Browse for the game's .exe…"), null, delegate
            {
                using (var dlg = new OpenFileDialog
                {
                    Filter = L.T("Chương trình (*.exe)|*.exe", "Programs (*.exe)|*.exe"),
                    Title = L.T("Chọn file .exe của game", "Choose the game's .exe"),
                })
                {
                    if (dlg.ShowDialog(f) != DialogResult.OK) return;
                    string procName = Path.GetFileNameWithoutExtension(dlg.FileName);
                    string name = procName;
                    try
                    {
                        FileVersionInfo fv = FileVersionInfo.GetVersionInfo(dlg.FileName);
                        if (!string.IsNullOrWhiteSpace(fv.ProductName)) name = fv.ProductName.Trim();
                    }
                    catch { }
                    addGame(name, procName);
                }
            });
            // Opens the menu just below the Add button, aligned with its left edge.
            add.Click += delegate { menu.Show(add, new Point(0, add.Height)); };
            // The guard repeats the enabled check before removing. Dropping the Id from disabled
            // leaves no stale entry for a game that no longer exists.
            remove.Click += delegate
            {
                GameItem it = list.SelectedItem as GameItem;
                if (it == null || !it.Game.Custom) return;
                custom.Remove(it.Game);
                disabled.Remove(it.Game.Id);
                fill(null);
                remove.Enabled = false;
            };
            Add(body, ButtonRow(add, remove));

            var save = DialogButton(L.T("Lưu", "Save"), Theme.Accent);
            save.DialogResult = DialogResult.OK;
            // Click runs before the OK result closes the form, so the lists are stored and saved
            // before the caller sees OK.
            save.Click += delegate { GameList.Custom = custom; GameList.Disabled = disabled; GameList.Save(); };
            var cancel = Secondary(L.T("Huỷ", "Cancel"));
            cancel.DialogResult = DialogResult.Cancel;
            var bottom = ButtonRow(save, cancel);
            bottom.Margin = new Padding(0, 12, 0, 0);
            Add(body, bottom);

            f.Controls.Add(body);
            // No AcceptButton is set, so Enter does not save. Esc cancels.
            f.CancelButton = cancel;
            return f;
        }

        /// <summary>
        /// List entry wrapping a GameDef. CheckedListBox shows its ToString. Custom games also show
        /// their first process name with .exe, so entries with similar names can be told apart.
        /// </summary>
        class GameItem
        {
            public GameDef Game;
            public override string ToString()
            {
                return Game.Custom ? Game.Name + "   (" + Game.Procs[0] + ".exe)" : Game.Name;
            }
        }
    }
}
