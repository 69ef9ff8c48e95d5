/*
 * Parses command-line flags into Options, allows one running copy through a named mutex unless a
 * preview is requested, and runs MainForm. A second launch signals the running copy through a
 * named event and exits.
 */
using System;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace QualeTor
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var opt = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag that takes a value consumes the next argument with ++i, and a flag
                // given last with no value is ignored. An unparsable --simulate leaves 0, because
                // TryParse sets its out value to 0 on failure.
                if (args[i] == "--preview" && i + 1 < args.Length) opt.Preview = args[++i];
                else if (args[i] == "--simulate" && i + 1 < args.Length) int.TryParse(args[++i], out opt.Simulate);
                else if (args[i] == "--dialog" && i + 1 < args.Length) opt.Dialog = args[++i];
                else if (args[i] == "--lang" && i + 1 < args.Length) opt.Lang = args[++i];
                else if (args[i] == "--game" && i + 1 < args.Length) opt.ChartGame = args[++i];
                else if (args[i] == "--server" && i + 1 < args.Length) opt.Server = args[++i];
                else if (args[i] == "--tray") opt.Tray = true;
                else if (args[i] == "--screen" && i + 1 < args.Length)
                {
                    // "--screen 1280x720" gives Size(1280, 720); any other form leaves Screen
                    // empty.
                    var p = args[++i].Split('x');
                    int w, h;
                    if (p.Length == 2 && int.TryParse(p[0], out w) && int.TryParse(p[1], out h))
                        opt.Screen = new Size(w, h);
                }
            }

            Mutex single = null;
            // Preview runs skip the mutex, so they can start alongside a normal instance.
            if (opt.Preview == null)
            {
                bool created;
                single = new Mutex(true, @"Local\QualeTorValorant_Instance", out created);
                // created is false when another process already made the mutex.
                if (!created)
                {
                    // App đang chạy (trong khay) → báo nó hiện lên thay vì mở chồng bản thứ hai.
                    try { using (var show = EventWaitHandle.OpenExisting(@"Local\QualeTorValorant_Show")) show.Set(); }
                    catch { }
                    // Exits without opening a window, whether or not the signal reached the other
                    // copy.
                    return;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new MainForm(opt));
            // Keeps the mutex referenced until Run returns, so it is not collected and released
            // while the app runs.
            GC.KeepAlive(single);
        }
    }
}
