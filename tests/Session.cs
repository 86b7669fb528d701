using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// achromehost.exe started and attached by the parent stand-in, as the README runs it: lines
    /// go to the parent's standard input, and what the host sends back is read from its output.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public static readonly string Build = Path.GetDirectoryName(typeof(Session).Assembly.Location);
        private static readonly string Pages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "achromehost-tests")).FullName;
        private readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();
        public readonly Process Parent;

        public Session(string colour = "Black", int keepAlive = 10, string tempFolder = null)
        {
            var start = new ProcessStartInfo("mono", string.Format("\"{0}/parent.exe\" \"{0}/achromehost.exe\" \"{1}\" --keepalive {2}", Build, colour, keepAlive));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            if (tempFolder != null)
            {
                start.EnvironmentVariables["TMPDIR"] = tempFolder;
            }
            Parent = Process.Start(start);
            Parent.OutputDataReceived += (s, e) => m_Lines.Add(e.Data ?? "end of output");
            Parent.BeginOutputReadLine();
        }

        /// <summary>
        /// A page whose AocJSNotifications() returns its name once each time the page runs.
        /// </summary>
        public static string Page(string name)
        {
            var path = Path.Combine(Pages, name + ".html");
            File.WriteAllText(path, "<html><body><script>var note = '" + name + "'; function AocJSNotifications() { var n = note; note = ''; return n; }</script></body></html>");
            return new Uri(path).AbsoluteUri;
        }

        public void Send(string line)
        {
            Parent.StandardInput.WriteLine(line);
            Parent.StandardInput.Flush();
        }

        /// <summary>
        /// The next line that starts with the prefix; the lines before it are passed over.
        /// </summary>
        public string Expect(string prefix, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string line;
            while (m_Lines.TryTake(out line, (int)Math.Max(0, (until - DateTime.Now).TotalMilliseconds)))
            {
                if (line.StartsWith(prefix))
                {
                    return line;
                }
            }
            throw new TimeoutException("no line starting with " + prefix);
        }

        /// <summary>
        /// Runs xdotool on the test display and answers its output.
        /// </summary>
        public static string XDoTool(string arguments)
        {
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var tool = Process.Start(start))
            {
                var output = tool.StandardOutput.ReadToEnd().Trim();
                tool.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            if (!Parent.HasExited)
            {
                Send("JS_HostNotification Die");
                if (!Parent.WaitForExit(10000))
                {
                    Parent.Kill();
                }
            }
            Parent.WaitForExit();
        }
    }
}
