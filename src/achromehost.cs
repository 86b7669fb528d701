/*
 * Hosts a Chromium browser in a borderless form kept off-screen and out of the taskbar, driven
 * entirely by a controlling process. Commands arrive as WM_COPYDATA XML strings, which WndProc
 * parses and ProcessCommand dispatches. Events such as address changes, ace: links, passable key
 * presses, menu clicks and page notifications go back through SendMessageToParent, which needs
 * both an owner pid and a live parent window. SetOwnerPID or SetParent starts a watchdog thread
 * that closes the host when the owner process exits or its keep-alive messages stop; the watchdog
 * also launches a poller that calls AocJSNotifications in the page. A navigation requested before
 * the parent and browser are ready is held in m_PendingUrl and replayed later.
 */
using Solvelin.AIEBrowser;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace achromehost
{
    public class achromehost : System.Windows.Forms.Form, CefSharp.IContextMenuHandler, IRequestHandler, ILifeSpanHandler, IKeyboardHandler
    {
        /// <summary>
        /// Consecutive failed AocJSNotifications polls tolerated per page; with polls at least 200
        /// ms apart this is a few seconds before polling goes quiet until the next address change.
        /// </summary>
        private const int MaxSupportJSNotificationsTries = 20;
        private const Int32 MaxKeepAliveTimeout = 30;

        private ChromiumWebBrowser m_Browser = null;
        private Thread m_WatchDog = null;
        /// <summary>
        /// Set while a Load is in flight; cleared by AddressChanged, by finding the browser already
        /// at the requested address, or by the nav timer after about ten seconds.
        /// </summary>
        private bool m_IsBusy = false;
        private IntPtr m_ParentHwnd = IntPtr.Zero;
        /// <summary>
        /// Failed notification polls since the last address change, compared against
        /// MaxSupportJSNotificationsTries.
        /// </summary>
        private int supportJsNotifications = 0;

        /// <summary>
        /// Set by AttachParent and by each KeepAlive notification, and read by the watchdog thread.
        /// </summary>
        private DateTime m_LastKeepAlive;
        private string m_StartHtml = "<html><body style='background-color:#000000'></body></html>";
        /// <summary>
        /// URL waiting for the parent window or the browser to become ready, or for a busy load to
        /// finish.
        /// </summary>
        private string m_PendingUrl = string.Empty;
        /// <summary>
        /// Retry timer for navigations that arrive while busy; its Tag holds the number of ticks
        /// since the last started load.
        /// </summary>
        private readonly System.Windows.Forms.Timer m_NavTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Together with m_lastCode this suppresses auto-repeat: only the first RawKeyDown of a key
        /// is forwarded until its KeyUp or a different key arrives.
        /// </summary>
        private bool m_IsKeyDown;
        /// <summary>
        /// Process id of the controlling application; it stays zero until SetOwnerPID, and while it
        /// is zero SendMessageToParent sends nothing.
        /// </summary>
        private int m_OwnerPid;
        private int m_lastCode;

        public achromehost(Color bcolor)
        {
            var browserSettings = new BrowserSettings();
            browserSettings.ApplicationCache = CefState.Enabled;
            browserSettings.LocalStorage = CefState.Enabled;
            browserSettings.DefaultEncoding = System.Text.Encoding.Default.BodyName;
            // Chromium takes the background as a 32-bit ARGB value; see ColorToUInt.
            browserSettings.BackgroundColor = ColorToUInt(bcolor);
            // Starts with an empty address; real content is loaded once both the browser and the
            // parent window exist.
            m_Browser = new ChromiumWebBrowser("", null);
            this.m_Browser.BrowserSettings = browserSettings;

            this.m_Browser.Dock = DockStyle.Fill;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(519, 374);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Location = new Point(-10000, -10000);
            this.Name = "achromehost";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            // Manual start position is what makes the off-screen Location above take effect.
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "achromehost.exe";
            // Created but not started here; AttachParent or AttachOwner starts it. As a background
            // thread it does not keep the process alive on its own.
            m_WatchDog = new System.Threading.Thread(WatchDog);
            m_WatchDog.IsBackground = true;

            // The form implements the menu, request, life-span and keyboard handler interfaces
            // itself, so its public callbacks below receive those browser events.
            m_Browser.MenuHandler = this;
            m_Browser.RequestHandler = this;
            m_Browser.AddressChanged += M_Browser_AddressChanged;
            m_Browser.IsBrowserInitializedChanged += M_Browser_IsBrowserInitializedChanged;
            m_Browser.LifeSpanHandler = this;
            m_Browser.KeyboardHandler = this;

            this.Controls.Add(m_Browser);

            // With 100 ms ticks, the 10000 / Interval limit in the tick handler works out to 100
            // ticks.
            m_NavTimer.Interval = 100;
            m_NavTimer.Tag = 0;
            m_NavTimer.Tick += m_NavTimer_Tick;
        }

        /// <summary>
        /// Packs the color as 0xAARRGGBB: Color.Black (A 255, R G B 0) gives 0xFF000000, and opaque
        /// red gives 0xFFFF0000.
        /// </summary>
        private static uint ColorToUInt(Color color)
        {
            return (uint)((color.A << 24) | (color.R << 16) |
                          (color.G << 8) | (color.B << 0));
        }

        /// <summary>
        /// Covers a parent that attached before the browser finished initializing: once both exist,
        /// it loads the pending URL or, if there is none, the blank start page in the parent's
        /// color.
        /// </summary>
        private void M_Browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (m_ParentHwnd != IntPtr.Zero && m_Browser.IsBrowserInitialized)
            {
                if (string.IsNullOrEmpty(m_PendingUrl))
                {
                    m_Browser.LoadHtml(m_StartHtml);
                }
                else
                {
                    m_Browser.Load(m_PendingUrl);
                }
            }
        }

        /// <summary>
        /// Each address change reports the new address to the parent and ends the busy state so
        /// queued navigations can go ahead. It also gives the new page a fresh set of notification
        /// poll attempts.
        /// </summary>
        private void M_Browser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            var msg = iemessage.AddressChanged(m_Browser.Address);
            SendMessageToParent(msg);
            m_IsBusy = false;
            supportJsNotifications = 0;
        }

        /// <summary>
        /// Retries the pending navigation on every tick. Tag counts ticks: starting from 0 it
        /// reaches 101 on the 101st tick, and on the 102nd, about ten seconds in, it resets and
        /// clears m_IsBusy. This stops a load that never reports an address change from blocking
        /// navigation indefinitely.
        /// </summary>
        private void m_NavTimer_Tick(object sender, EventArgs e)
        {
            var tag = (int)m_NavTimer.Tag;
            if (tag > (10000 / m_NavTimer.Interval))
            {
                tag = 0;
                m_IsBusy = false;
            }
            else
            {
                ++tag;
            }

            m_NavTimer.Tag = tag;

            // NavigateTo stops the timer when nothing is pending or the address already matches,
            // and restarts it while still busy.
            NavigateTo(m_PendingUrl);
        }

        // Watchdog thread detects when parent application (by pid) has goen away.
        // It also dispatches jsnotifications.
        private void WatchDog()
        {
            // Counts one-second passes so that FreeMemory runs on every tenth pass.
            int passes = 0;
            Thread jsDispatchThread = null;
            while (true)
            {
                Process p;
                try
                {
                    // GetProcessById throws when no process has this id; the catch turns that into
                    // the exit path below.
                    p = Process.GetProcessById(m_OwnerPid);
                    // The poller is created only once, on the first pass where the owner exists,
                    // and is started on the browser's UI thread through BeginInvoke.
                    if (jsDispatchThread == null)
                    {
                        jsDispatchThread = new Thread(JSNotifications);
                        jsDispatchThread.IsBackground = true;
                        m_Browser.BeginInvoke((MethodInvoker)delegate
                        {
                            jsDispatchThread.Start();
                        });
                    }
                }
                catch
                {
                    p = null;
                }

                if (p == null || p.HasExited)
                {
                    // owner vapourised
                    break;
                }
                p.Dispose();
                // Until a parent window is attached the heartbeat is not checked, because
                // m_LastKeepAlive is first set by AttachParent.
                if (m_ParentHwnd == IntPtr.Zero)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                // have we been abandonned?
                // The heartbeat clock starts at AttachParent and is refreshed by each KeepAlive
                // notification. With 30, a parent that stops sending ends the host within about 31
                // seconds.
                if ((DateTime.Now - m_LastKeepAlive).TotalSeconds > MaxKeepAliveTimeout)
                {
                    // heartbeats from owner not being received
                    break;
                }

                ++passes;
                if (passes % 10 == 0)
                {
                    Program.FreeMemory();
                }

                Thread.Sleep(1000);
            }

            // Clearing this field is also the stop signal for the JSNotifications loop.
            m_WatchDog = null;
            if (jsDispatchThread != null)
            {
                jsDispatchThread.Abort();
            }

            // shutdown now
            if (InvokeRequired)
            {
                // This method normally runs on the watchdog thread, so the shutdown and close are
                // posted to the form's UI thread.
                BeginInvoke(new Action(() =>
                {
                    Cef.Shutdown();
                    Close();
                }));
            }
            else if (m_Browser.IsHandleCreated)
            {
                Cef.Shutdown();
                Close();
            }
        }

        /// <summary>
        /// Polls the page's AocJSNotifications() every 200 ms and forwards any non-empty result to
        /// the parent as an HTML notification. A null result, an exception, or any result
        /// containing ERROR counts as a failed try. After 20 consecutive failures the loop only
        /// sleeps until AddressChanged resets the counter, and it ends when the watchdog clears
        /// m_WatchDog.
        /// </summary>
        private void JSNotifications()
        {
            while (m_WatchDog != null)
            {
                if (supportJsNotifications < MaxSupportJSNotificationsTries)
                {
                    string xml = null;
                    try
                    {
                        // Blocks this background thread until the result arrives; EvaluateScript
                        // turns thrown errors into !!ERROR!!, and a null result is mapped to the
                        // same text here.
                        object s = EvaluateScript("AocJSNotifications()").GetAwaiter().GetResult();
                        if (s == null)
                        {
                            s = "!!ERROR!!";
                        }
                        xml = s.ToString();
                    }
                    catch (InvalidOperationException)
                    {
                        // this can happen if bad html, etc and the main screen
                        // isnt hooked up
                    }
                    catch (System.Exception)
                    {
                        // generic for anything else
                    }
                    string normalisedString = "ERROR";
                    if (xml != null)
                    {
                        normalisedString = xml;
                    }
                    // Page output that contains ERROR is treated the same as a failed call.
                    if (normalisedString.Contains("ERROR"))
                    {
                        supportJsNotifications += 1;
                        if (m_WatchDog == null)
                        {
                            continue;
                        }
                        Thread.Sleep(200);
                        continue;
                    }

                    // An empty string means there is nothing to report; it is not a failure and
                    // does not use up a try.
                    if (normalisedString.Length > 0)
                    {
                        var msg = iemessage.HTMLNotify(xml);
                        SendMessageToParent(msg);
                    }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Shuts Cef down when the form is disposed; Main also calls Cef.Shutdown after
        /// Application.Run returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cef.Shutdown();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Records the parent window that receives messages, starts the keep-alive clock and
        /// rebuilds the blank start page in the parent's color; for example, argb with A 255, R
        /// 0x33, G 0x66, B 0x99 becomes #336699 in the body style. If the browser is already
        /// initialized, the pending URL or else the start page loads now; otherwise the
        /// initialization handler does it later.
        /// </summary>
        private void AttachParent(IntPtr parent, int argb)
        {
            m_LastKeepAlive = DateTime.Now;
            m_ParentHwnd = parent;
            var color = System.Drawing.ColorTranslator.ToHtml(Color.FromArgb(argb));
            m_StartHtml = string.Format("<html><body style='background-color:{0}'></body></html>", color);
            if (m_Browser.IsBrowserInitialized)
            {
                if (!string.IsNullOrEmpty(m_PendingUrl))
                {
                    m_Browser.Load(m_PendingUrl);
                    m_PendingUrl = string.Empty;
                }
                else
                {
                    m_Browser.LoadHtml(m_StartHtml);
                }
            }
            // Starts the watchdog only if it exists and is not running; after it finishes it sets
            // the field to null, so it cannot be started again.
            if ((m_WatchDog != null) && !m_WatchDog.IsAlive)
            {
                m_WatchDog.Start();
            }
        }

        /// <summary>
        /// The watchdog's process check uses this pid; whichever of AttachOwner or AttachParent
        /// runs first starts the watchdog.
        /// </summary>
        private void AttachOwner(int pid)
        {
            m_OwnerPid = pid;
            if ((m_WatchDog != null) && !m_WatchDog.IsAlive)
            {
                m_WatchDog.Start();
            }
        }

        private void DoRefresh()
        {
            // Passing true reloads while ignoring the cache.
            m_Browser.Reload(true);
        }

        /// <summary>
        /// Called for Navigate commands and by the retry timer. The URL is unescaped first, so %2F
        /// becomes /. It parks the URL while the parent or browser is not ready, and stops retrying
        /// once the browser is already at that address. While a load is busy it retries through the
        /// timer; otherwise it starts the load and clears the pending URL.
        /// </summary>
        private void NavigateTo(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                m_NavTimer.Stop();
                return;
            }

            url = Uri.UnescapeDataString(url);
            if ((m_ParentHwnd == IntPtr.Zero) || (Win32.IsWindow(m_ParentHwnd) == false) || (m_Browser.IsBrowserInitialized == false))
            {
                // not ready yet - keep the url so it is loaded once the parent
                // and the browser are available.
                m_PendingUrl = url;
                return;
            }
            // An exact comparison, after unescaping, against the browser's current address.
            if (m_Browser.Address == url)
            {
                m_IsBusy = false;
                m_NavTimer.Stop();
                return;
            }

            if (m_IsBusy)
            {
                // last load may still be trying to finish, so retry while we are busy
                m_PendingUrl = url;
                m_NavTimer.Stop();
                m_NavTimer.Start();
                return;
            }

            try
            {
                m_IsBusy = true;
                // Resets the tick count so a fresh load gets the full ten seconds before m_IsBusy
                // is forced off.
                m_NavTimer.Tag = 0;
                m_NavTimer.Stop();
                m_Browser.Load(url);
                m_PendingUrl = string.Empty;
            }
            catch (Exception)
            {
                // might be called at an unfortunate time and end up here.
            }
        }

        private void GoForward()
        {
            m_Browser.Forward();
        }

        private void GoBack()
        {
            m_Browser.Back();
        }

        private void ShowDevTools()
        {
            m_Browser.ShowDevTools();
        }

        /// <summary>
        /// KeepAlive refreshes the watchdog's heartbeat; Die shuts Cef down and closes the form
        /// immediately. Any other code is ignored.
        /// </summary>
        private void ProcessNotification(iemessage.Notification n)
        {
            switch (n)
            {
                case iemessage.Notification.KeepAlive:
                    m_LastKeepAlive = DateTime.Now;
                    break;

                case iemessage.Notification.Die:
                    Cef.Shutdown();
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Messages are dropped, not queued, while there is no owner pid or the parent handle is
        /// missing or no longer a window.
        /// </summary>
        private void SendMessageToParent(iemessage msg)
        {
            if (m_OwnerPid == 0)
            {
                return;
            }

            if ((m_ParentHwnd == IntPtr.Zero) || (Win32.IsWindow(m_ParentHwnd) == false))
            {
                return;
            }

            var xml = msg.ToXml();
            Win32.SendWindowsStringMessage(m_ParentHwnd, xml);
        }

        /// <summary>
        /// Fire-and-forget: nothing the script returns is sent back to the parent.
        /// </summary>
        private void EvalScript(string script)
        {
            try
            {
                m_Browser.ExecuteScriptAsync(script);
            }

            catch (Exception)
            {
                // bad script littering the world 
            }
        }

        /// <summary>
        /// Returns the script's value on success and null when the page reports failure. It returns
        /// !!ERROR!! when the call throws, including when t.Result rethrows a faulted evaluation.
        /// </summary>
        private async System.Threading.Tasks.Task<object> EvaluateScript(string script)
        {
            object result = null;
            try
            {
                await m_Browser.EvaluateScriptAsync(script).ContinueWith(t =>
                {
                    JavascriptResponse response = t.Result;
                    if (response.Success)
                    {
                        result = response.Result;
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                result = "!!ERROR!!";
            }

            return result;
        }

        /// <summary>
        /// Dispatches one parsed command; ops not listed here fall through the switch and do
        /// nothing.
        /// </summary>
        private void ProcessCommand(iemessage msg)
        {
            switch (msg.Command)
            {
                case iemessage.Op.NOP:
                    break;

                case iemessage.Op.SetParent:
                    {
                        // LongParam carries the parent window handle and IntParam its background
                        // color as ARGB.
                        AttachParent((IntPtr)msg.LongParam, msg.IntParam);
                        break;
                    }

                case iemessage.Op.SetOwnerPID:
                    {
                        AttachOwner(msg.IntParam);
                        break;
                    }

                case iemessage.Op.Navigate:
                    NavigateTo(msg.StrParam);
                    break;

                case iemessage.Op.Refresh:
                    DoRefresh();
                    break;

                case iemessage.Op.GoForward:
                    GoForward();
                    break;

                case iemessage.Op.GoBack:
                    GoBack();
                    break;

                case iemessage.Op.JS_HostNotification:
                    ProcessNotification(msg.NotifyCode);
                    break;

                case iemessage.Op.EvaluateScript:
                    EvalScript(msg.StrParam);
                    break;

                case iemessage.Op.SetContextMenu:
                    SetContextMenuStrip(msg.StrParam);
                    break;

                case iemessage.Op.ShowDevTools:
                    ShowDevTools();
                    break;
            }
        }

        /// <summary>
        /// The XML command is read from lpData of the COPYDATASTRUCT; base.WndProc still runs for
        /// every message, including WM_COPYDATA.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32.WM_COPYDATA)
            {
                var cds = (Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT));
                var message = iemessage.FromXml(cds.lpData);
                ProcessCommand(message);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// A strip that fails to deserialize comes back null and leaves the current menu in place.
        /// </summary>
        private void SetContextMenuStrip(string xml)
        {
            var strip = iemessage.DeserializeMenuStrip(xml, OnItemClicked);
            if (strip != null)
            {
                m_Browser.ContextMenuStrip = strip;
            }
        }

        /// <summary>
        /// The clicked item's Name is what identifies it to the parent.
        /// </summary>
        private void OnItemClicked(object sender, EventArgs e)
        {
            var menu = sender as ToolStripMenuItem;
            if (menu == null)
                return;
            var tag = menu.Name;
            var msg = iemessage.MenuItemClicked(tag);
            SendMessageToParent(msg);
        }

        // ContextHandler
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
        }

        /// <summary>
        /// Returning true tells Chromium the command was handled, so none of its built-in menu
        /// commands run.
        /// </summary>
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return true;  // we reckon we handle all this
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // we have to disable. this is how to do it.
            return true;
        }

        // RequestHandler
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            var url = request.Url;
            Uri u = new Uri(url);
            var disableNavigation = false;

            // Any ace: URL, in any letter case, is forwarded whole to the parent and the
            // navigation is cancelled; every other scheme browses normally.
            if (u.Scheme.Equals("ace", StringComparison.OrdinalIgnoreCase))
            {
                // special ace url scheme - the url is an event for the parent,
                // no actual navigation takes place
                disableNavigation = true;
                var msg = iemessage.SpecialAce(url);
                SendMessageToParent(msg);
            }
            return disableNavigation; // true for disabling actual navigation
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;// default is to use normal cert errors
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;// default behaviour
        }

        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, string originalUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;// cancel the request
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;  // no action
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return false;
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null; // default is no filter 
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }

        // ILifespanHandler
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // Cancelling the popup means links that would open a new window do nothing here.
            newBrowser = null;
            return true; // to disable prompt for popup window
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        /// <summary>
        /// Returning false lets the browser close normally.
        /// </summary>
        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return false; // let the browser handle it
        }

        /// <summary>
        /// Forwards keys that aiefarm.IsKeyPassable accepts to the parent, once per press. When a
        /// different key arrives, the down flag resets, so holding A and then pressing B sends B at
        /// once; auto-repeated RawKeyDown events for the same key are ignored until its KeyUp. CEF
        /// modifier flags are converted to WinForms Keys, so Ctrl+Shift gives Keys.Shift |
        /// Keys.Control = 0x30000, sent as a long.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {

            if (windowsKeyCode != m_lastCode)
            {
                m_IsKeyDown = false;
                m_lastCode = windowsKeyCode;
            }

            if (type == KeyType.RawKeyDown && m_IsKeyDown == false)
            {
                m_IsKeyDown = true;
                if (aiefarm.IsKeyPassable(windowsKeyCode))
                {
                    var emods = Keys.None;
                    if ((modifiers & CefEventFlags.ShiftDown) == CefEventFlags.ShiftDown)
                    {
                        emods |= Keys.Shift;
                    }
                    if ((modifiers & CefEventFlags.ControlDown) == CefEventFlags.ControlDown)
                    {
                        emods |= Keys.Control;
                    }
                    if ((modifiers & CefEventFlags.AltDown) == CefEventFlags.AltDown)
                    {
                        emods |= Keys.Alt;
                    }

                    var mod = (long)emods;
                    var msg = iemessage.FKeyDown(windowsKeyCode, mod);
                    SendMessageToParent(msg);
                }
            }
            else if (type == KeyType.KeyUp)
            {
                m_IsKeyDown = false;
            }

            return false; // let the browser handle it
        }

        /// <summary>
        /// Cookies are allowed to be read and written for every request.
        /// </summary>
        public bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }

        public bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, CefSharp.Cookie cookie)
        {
            return true;
        }
    }
}
