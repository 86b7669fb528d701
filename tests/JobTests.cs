using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace tests
{
    /// <summary>
    /// One test a job of ../shared/PLAN.md, through the parent stand-in and the real host.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The start page arrives as a base64 data URL, and the text after its first comma is
        /// decoded. Example: "AddressChanged data:text/html;base64,PGI+" gives "&lt;b&gt;".
        /// </summary>
        private static string StartPage(string addressChanged)
        {
            var data = addressChanged.Substring(addressChanged.IndexOf(',') + 1);
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }

        /// <summary>
        /// Polls xdotool every 250 ms for up to 10 s. An empty search result means no window has
        /// the title, so this is true once the window is present (shown) or gone (not shown).
        /// </summary>
        private static bool WaitForWindow(string title, bool shown)
        {
            for (var waited = 0; waited < 10000; waited += 250)
            {
                if ((Session.XDoTool("search --name \"" + title + "\"") != "") == shown)
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }

        [Fact]
        public void J1_StartMakesTheCacheFolderAndWaitsForCommands()
        {
            // A fresh folder, so any cache folder found there can only have come from this run.
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (var s = new Session(tempFolder: temp))
            {
                s.Expect("AddressChanged data:");
                Assert.True(Directory.Exists(Path.Combine(temp, "cache")));
            }
        }

        [Fact]
        public void J1_UnparseableColourFallsBackToBlack()
        {
            using (var s = new Session("not-a-colour"))
            {
                Assert.Contains("background-color:#000000", StartPage(s.Expect("AddressChanged data:")));
            }
        }

        [Fact]
        public void J2_AttachLoadsTheStartPageInTheParentsColour()
        {
            using (var s = new Session("#336699"))
            {
                Assert.Contains("background-color:#336699", StartPage(s.Expect("AddressChanged")));
            }
        }

        [Fact]
        public void J3_NavigateUnescapesTheUrlAndReportsTheAddress()
        {
            using (var s = new Session())
            {
                var page = Session.Page("navigate");
                s.Expect("AddressChanged");
                // The URL is sent escaped and must be reported unescaped, so the host has to
                // decode StrParam before it loads it.
                s.Send("Navigate " + Uri.EscapeDataString(page));
                Assert.Equal("AddressChanged " + page, s.Expect("AddressChanged"));
            }
        }

        [Fact]
        public void J4_BackForwardAndRefresh()
        {
            using (var s = new Session())
            {
                string first = Session.Page("first"), second = Session.Page("second");
                s.Expect("AddressChanged");
                s.Send("Navigate " + first);
                s.Expect("AddressChanged " + first);
                s.Send("Navigate " + second);
                s.Expect("AddressChanged " + second);
                s.Send("GoBack");
                Assert.Equal("AddressChanged " + first, s.Expect("AddressChanged"));
                s.Send("GoForward");
                Assert.Equal("AddressChanged " + second, s.Expect("AddressChanged"));
                s.Expect("HTMLNotify second");
                // Refresh runs the page again, so it notifies once more.
                s.Send("Refresh");
                s.Expect("HTMLNotify second");
            }
        }

        [Fact]
        public void J5_EvaluateScriptRunsInThePage()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                s.Send("Navigate " + Session.Page("script"));
                Assert.Equal("HTMLNotify script", s.Expect("HTMLNotify"));
                s.Send("EvaluateScript note = 'changed'");
                // Empty results in between are not forwarded.
                Assert.Equal("HTMLNotify changed", s.Expect("HTMLNotify"));
            }
        }

        [Fact]
        public void J6_PollingPausesAfterFailuresUntilTheAddressChanges()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                s.Send("Navigate " + Session.Page("notify"));
                Assert.Equal("HTMLNotify notify", s.Expect("HTMLNotify"));
                // Removing the function makes every poll fail. The 7 s wait has to outlast the
                // failures that pause polling, so 'paused' must never be reported.
                s.Send("EvaluateScript AocJSNotifications = undefined");
                Thread.Sleep(7000);
                s.Send("EvaluateScript AocJSNotifications = function() { return 'paused'; }");
                Thread.Sleep(1000);
                // Only a new address resumes polling, so the next notification has to be the
                // resumed page's.
                s.Send("Navigate " + Session.Page("resumed"));
                Assert.Equal("HTMLNotify resumed", s.Expect("HTMLNotify"));
            }
        }

        [Fact]
        public void J7_AceUrlGoesToTheParentAndIsNotLoaded()
        {
            using (var s = new Session())
            {
                var page = Session.Page("after-ace");
                s.Expect("AddressChanged");
                s.Send("Navigate ace:open-thing");
                Assert.Equal("SpecialAce ace:open-thing", s.Expect("SpecialAce"));
                // The cancelled load leaves the host busy, so this one loads on a later retry.
                s.Send("Navigate " + page);
                Assert.Equal("AddressChanged " + page, s.Expect("AddressChanged", 30));
            }
        }

        [Fact]
        public void J8_ContextMenuItemClickGoesToTheParent()
        {
            using (var s = new Session())
            {
                var page = Session.Page("menu");
                s.Expect("AddressChanged");
                s.Send("SetContextMenu <menu><item name=\"open\" text=\"Open\"/><item name=\"save\" text=\"Save\"/></menu>");
                s.Send("Navigate " + page);
                s.Expect("AddressChanged " + page);
                // Puts the window at the screen corner so that 100,100 falls inside the page for
                // the right click (button 3).
                Session.XDoTool("windowmove " + Session.XDoTool("search --name ^achromehost.exe$") + " 0 0");
                Session.XDoTool("mousemove 100 100 click 3");
                Thread.Sleep(1000);
                // Down selects the first item and Return clicks it, so the tag reported is "open".
                Session.XDoTool("key Down Return");
                Assert.Equal("MenuItemClicked open", s.Expect("MenuItemClicked"));
            }
        }

        [Fact]
        public void J9_FunctionKeysGoToTheParentOncePerPress()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                var window = Session.XDoTool("search --name ^achromehost.exe$");
                // Two keydowns before one keyup is a held, repeating key, and it must give only
                // one FKeyDown.
                Session.XDoTool("keydown --window " + window + " F5");
                Session.XDoTool("keydown --window " + window + " F5");
                Session.XDoTool("keyup --window " + window + " F5");
                // 'a' is not a function key and must not be forwarded; ctrl+shift+F2 must be.
                Session.XDoTool("key --window " + window + " a ctrl+shift+F2");
                // 116 is F5, with no modifiers.
                Assert.Equal("FKeyDown 116 0", s.Expect("FKeyDown"));
                // 113 is F2. 196608 is 0x30000, that is Keys.Shift (0x10000) plus Keys.Control
                // (0x20000), so modifiers arrive as WinForms Keys bits.
                Assert.Equal("FKeyDown 113 196608", s.Expect("FKeyDown"));
            }
        }

        [Fact]
        public void J10_ShowDevToolsOpensItsWindow()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                s.Send("ShowDevTools");
                Assert.True(WaitForWindow("^DevTools - data:", true));
            }
        }

        [Fact]
        public void J11_DieEndsTheHost()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                s.Send("JS_HostNotification Die");
                Assert.Equal("host exited 0", s.Expect("host exited"));
            }
        }

        [Fact]
        public void J11_WithoutKeepAliveTheHostEndsAboutThirtySecondsAfterTheLast()
        {
            using (var s = new Session(keepAlive: 0))
            {
                s.Expect("AddressChanged");
                // With no keepalive timer, only this one notification resets the countdown, so the
                // exit should come about 30 s after it, not after the start.
                Thread.Sleep(20000);
                s.Send("JS_HostNotification KeepAlive");
                var clock = Stopwatch.StartNew();
                s.Expect("host exited", 60);
                Assert.InRange(clock.Elapsed.TotalSeconds, 25, 40);
            }
        }

        [Fact]
        public void J11_TheHostEndsWhenItsOwnerExits()
        {
            using (var s = new Session())
            {
                s.Expect("AddressChanged");
                s.Parent.Kill();
                s.Parent.WaitForExit();
                // The parent's process was the owner given by SetOwnerPID, so the host window has
                // to disappear once it is gone.
                Assert.True(WaitForWindow("^achromehost.exe$", false));
            }
        }
    }
}
