// Stand-in for the Chromium engine (CefSharp.WinForms): a WinForms control that reads a page,
// runs its inline scripts with Jint and keeps a history. It renders no HTML.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        private static readonly Regex ScriptBlock = new Regex(@"<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private readonly object m_Lock = new object();
        private readonly List<string> m_History = new List<string>();
        private int m_Index = -1;
        private string m_Document = string.Empty;
        private Engine m_Engine;

        /// <summary>
        /// Only records the address. Nothing is loaded and the request context is ignored, unlike
        /// CefSharp, which loads the address once the browser is created.
        /// </summary>
        public ChromiumWebBrowser(string address, IRequestContext requestContext)
        {
            Address = address;
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler IsBrowserInitializedChanged;

        public BrowserSettings BrowserSettings { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public bool IsBrowserInitialized { get; private set; }
        public string Address { get; private set; }

        public void Load(string url)
        {
            if (Open(url))
            {
                m_History.RemoveRange(m_Index + 1, m_History.Count - m_Index - 1);
                m_History.Add(url);
                m_Index = m_History.Count - 1;
            }
        }

        public void LoadHtml(string html)
        {
            Load("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
        }

        public void Back()
        {
            if (m_Index > 0 && Open(m_History[m_Index - 1]))
            {
                m_Index--;
            }
        }

        public void Forward()
        {
            if (m_Index + 1 < m_History.Count && Open(m_History[m_Index + 1]))
            {
                m_Index++;
            }
        }

        public void Reload(bool ignoreCache)
        {
            if (m_Index >= 0)
            {
                Run(Read(Address));
            }
        }

        /// <summary>
        /// Runs the script at once on the calling thread, unlike CefSharp, which queues it to the
        /// renderer and returns without waiting.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            lock (m_Lock)
            {
                try
                {
                    m_Engine?.Execute(script);
                }
                catch (Exception)
                {
                }
            }
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.Run(() =>
            {
                var response = new JavascriptResponse();
                lock (m_Lock)
                {
                    try
                    {
                        response.Result = m_Engine.Evaluate(script).ToObject();
                        response.Success = true;
                    }
                    catch (Exception)
                    {
                    }
                }
                return response;
            });
        }

        /// <summary>
        /// Shows the page source in a text box, not Chromium's DevTools.
        /// </summary>
        public void ShowDevTools()
        {
            var source = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, Text = m_Document };
            var window = new Form { Text = "DevTools - " + Address };
            window.Controls.Add(source);
            window.Show();
        }

        /// <summary>
        /// Asks the request handler, then reads the page and runs it. False when cancelled.
        /// </summary>
        private bool Open(string url)
        {
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, null, null, new Request { Url = url }, false, false))
            {
                return false;
            }
            Run(Read(url));
            Address = url;
            Invalidate();
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = url });
            return true;
        }

        private static string Read(string url)
        {
            try
            {
                if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    var comma = url.IndexOf(',');
                    var data = url.Substring(comma + 1);
                    return url.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                        ? Encoding.UTF8.GetString(Convert.FromBase64String(data))
                        : Uri.UnescapeDataString(data);
                }
                using (var client = new WebClient())
                {
                    return client.DownloadString(url);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void Run(string document)
        {
            var engine = new Engine();
            foreach (Match block in ScriptBlock.Matches(document))
            {
                try
                {
                    engine.Execute(block.Groups[1].Value);
                }
                catch (Exception)
                {
                }
            }
            lock (m_Lock)
            {
                m_Document = document;
                m_Engine = engine;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            KeyboardHandler?.OnKeyEvent(this, null, KeyType.RawKeyDown, (int)e.KeyCode, 0, Flags(e), false);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            KeyboardHandler?.OnKeyEvent(this, null, KeyType.KeyUp, (int)e.KeyCode, 0, Flags(e), false);
        }

        private static CefEventFlags Flags(KeyEventArgs e)
        {
            return (e.Shift ? CefEventFlags.ShiftDown : 0) | (e.Control ? CefEventFlags.ControlDown : 0) | (e.Alt ? CefEventFlags.AltDown : 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var background = Color.FromArgb((int)(BrowserSettings?.BackgroundColor ?? 0xFF000000));
            e.Graphics.Clear(background);
            TextRenderer.DrawText(e.Graphics, Address, Font, Point.Empty, background.GetBrightness() < 0.5 ? Color.White : Color.Black);
        }
    }
}
