/*
 * Starts the host process. Any unhandled exception, on the UI thread or elsewhere, goes to a
 * handler that exits the message loop. It sets up a Chromium cache folder under the temp directory
 * with logging turned off, and reads an optional background color from the first argument. Cef is
 * initialized before the form is created and shut down once the form's message loop ends.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace achromehost
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            var settings = new CefSettings();
            // Path.GetTempPath ends with a directory separator, so this yields a folder named
            // cache directly inside the temp directory.
            settings.CachePath = Path.GetTempPath() + "cache";
            if (!Directory.Exists(settings.CachePath))
            {
                Directory.CreateDirectory(settings.CachePath);
            }

            settings.LogSeverity = LogSeverity.Disable;
            var bcolor = Color.Black;
            try
            {
                // args[0] is an HTML color such as #FF0000 or a known color name; anything
                // FromHtml rejects falls back to black, the same as giving no argument.
                if (args.Length > 0)
                {
                    bcolor = System.Drawing.ColorTranslator.FromHtml(args[0]);
                }
            }
            catch (Exception)
            {
                bcolor = Color.Black;
            }

            Cef.Initialize(settings);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new achromehost(bcolor));
            Cef.Shutdown();
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Wraps the UI-thread exception as a non-terminating one so both kinds of failure
            // share the single exit handler.
            CurrentDomain_UnhandledException(sender, new UnhandledExceptionEventArgs(e.Exception, false));
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Forces a full collection and waits for pending finalizers; the watchdog calls this about
        /// every ten seconds once a parent is attached.
        /// </summary>
        public static void FreeMemory()
        {
            GC.GetTotalMemory(false);
            GC.GetTotalMemory(false);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.GetTotalMemory(false);
        }

    }
}
