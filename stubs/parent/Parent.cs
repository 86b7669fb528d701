// Stand-in for the parent program: starts achromehost.exe, attaches to it, sends the commands
// typed on standard input and prints what the host sends back.
using Solvelin.AIEBrowser;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace parent
{
    public class Parent : Form
    {
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string className, string title);

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32.WM_COPYDATA)
            {
                var cds = (Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT));
                var msg = iemessage.FromXml(cds.lpData);
                Console.WriteLine(msg.Command == iemessage.Op.FKeyDown
                    ? msg.Command + " " + msg.IntParam + " " + msg.LongParam
                    : msg.Command + " " + msg.StrParam);
                Console.Out.Flush();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// parent.exe HOST_EXE [COLOUR] [--keepalive SECONDS]
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            var option = Array.IndexOf(args, "--keepalive");
            var keepAlive = option >= 0 ? int.Parse(args[option + 1]) : 10;
            var colour = args.Length > 1 && option != 1 ? args[1] : "Black";
            var argb = Color.Black.ToArgb();
            try
            {
                argb = ColorTranslator.FromHtml(colour).ToArgb();
            }
            catch (Exception)
            {
            }

            var start = new ProcessStartInfo("mono", "\"" + args[0] + "\" \"" + colour + "\"");
            start.UseShellExecute = false;
            var library = (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "").Split(':')
                .Select(folder => Path.Combine(folder, "libuser32.so")).FirstOrDefault(File.Exists);
            if (library != null)
            {
                start.EnvironmentVariables["LD_PRELOAD"] = Path.GetFullPath(library);
            }
            var host = Process.Start(start);
            host.EnableRaisingEvents = true;
            host.Exited += (s, e) =>
            {
                Console.WriteLine("host exited " + host.ExitCode);
                Console.Out.Flush();
                Environment.Exit(0);
            };

            var hwnd = IntPtr.Zero;
            for (var waited = 0; hwnd == IntPtr.Zero && waited < 30000; waited += 200)
            {
                Thread.Sleep(200);
                hwnd = FindWindow(null, "achromehost.exe");
            }
            if (hwnd == IntPtr.Zero)
            {
                Console.Error.WriteLine("no achromehost.exe window");
                host.Kill();
                return 1;
            }

            var parent = new Parent();
            Send(hwnd, new iemessage { Command = iemessage.Op.SetOwnerPID, IntParam = Process.GetCurrentProcess().Id });
            Send(hwnd, new iemessage { Command = iemessage.Op.SetParent, LongParam = (long)parent.Handle, IntParam = argb });

            var timer = keepAlive > 0
                ? new System.Threading.Timer(_ => Send(hwnd, new iemessage { Command = iemessage.Op.JS_HostNotification, NotifyCode = iemessage.Notification.KeepAlive }),
                    null, keepAlive * 1000, keepAlive * 1000)
                : null;
            new Thread(() => ReadCommands(hwnd)) { IsBackground = true }.Start();
            Application.Run();
            GC.KeepAlive(timer);
            return 0;
        }

        /// <summary>
        /// Each line is an Op name and the rest of the line as StrParam; for JS_HostNotification
        /// the rest is the Notification.
        /// </summary>
        private static void ReadCommands(IntPtr hwnd)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                var rest = parts.Length > 1 ? parts[1] : null;
                iemessage.Op op;
                iemessage.Notification code = iemessage.Notification.KeepAlive;
                if (!Enum.TryParse(parts[0], out op) || !Enum.IsDefined(typeof(iemessage.Op), op)
                    || (op == iemessage.Op.JS_HostNotification && !Enum.TryParse(rest, out code)))
                {
                    Console.WriteLine("error: unknown command: " + line);
                    Console.Out.Flush();
                    continue;
                }
                Send(hwnd, new iemessage { Command = op, StrParam = rest, NotifyCode = code });
            }
        }

        private static void Send(IntPtr hwnd, iemessage msg)
        {
            Win32.SendWindowsStringMessage(hwnd, msg.ToXml());
        }
    }
}
