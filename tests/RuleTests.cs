using Solvelin.AIEBrowser;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MessageXmlRoundTripKeepsEveryParameter()
        {
            // -16777216 is 0xFF000000, opaque black as an ARGB int, so the sign must survive.
            // 0x123456789 needs more than 32 bits, and the string needs XML escaping.
            var sent = new iemessage { Command = iemessage.Op.SetParent, IntParam = -16777216, LongParam = 0x123456789, StrParam = "<a & b>", NotifyCode = iemessage.Notification.Die };
            var got = iemessage.FromXml(sent.ToXml());
            Assert.Equal(sent.Command, got.Command);
            Assert.Equal(sent.IntParam, got.IntParam);
            Assert.Equal(sent.LongParam, got.LongParam);
            Assert.Equal(sent.StrParam, got.StrParam);
            Assert.Equal(sent.NotifyCode, got.NotifyCode);
        }

        [Fact]
        public void MenuStripIsBuiltFromAGoodDescriptionOnly()
        {
            var clicked = "";
            var strip = iemessage.DeserializeMenuStrip("<menu><item name=\"open\" text=\"Open\"/><item name=\"save\" text=\"Save\"/></menu>", (s, e) => clicked = ((ToolStripItem)s).Name);
            Assert.Equal(new[] { "Open", "Save" }, new[] { strip.Items[0].Text, strip.Items[1].Text });
            strip.Items[1].PerformClick();
            Assert.Equal("save", clicked);
            Assert.Null(iemessage.DeserializeMenuStrip("", null));
            Assert.Null(iemessage.DeserializeMenuStrip("<menu><item", null));
            Assert.Null(iemessage.DeserializeMenuStrip("<list><item name=\"a\" text=\"A\"/></list>", null));
        }

        [Fact]
        public void OnlyFunctionKeysArePassable()
        {
            Assert.True(aiefarm.IsKeyPassable((int)Keys.F1));
            Assert.True(aiefarm.IsKeyPassable((int)Keys.F24));
            Assert.False(aiefarm.IsKeyPassable((int)Keys.A));
            // One past F24 checks the upper edge of the range.
            Assert.False(aiefarm.IsKeyPassable((int)Keys.F24 + 1));
        }

        /// <summary>
        /// Takes the place of the parent window and queues each WM_COPYDATA message the host sends.
        /// </summary>
        private class Receiver : Form
        {
            private readonly BlockingCollection<iemessage> m_Messages;

            public Receiver(BlockingCollection<iemessage> messages)
            {
                m_Messages = messages;
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == Win32.WM_COPYDATA)
                {
                    // Parsed inside WndProc, because the sender's data is only valid until this
                    // call returns.
                    m_Messages.Add(iemessage.FromXml(((Win32.COPYDATASTRUCT)m.GetLParam(typeof(Win32.COPYDATASTRUCT))).lpData));
                }
                base.WndProc(ref m);
            }
        }

        [Fact]
        public void NavigateBeforeAttachLoadsOnceAttached()
        {
            var url = Session.Page("queued");
            var messages = new BlockingCollection<iemessage>();
            // The owner, whose exit ends the host through its watchdog.
            var owner = Process.Start("sleep", "60");
            // The host is a form and needs a thread with its own message loop; the test thread
            // waits on the queue instead.
            var ui = new Thread(() =>
            {
                var parent = new Receiver(messages);
                var host = new achromehost.achromehost(Color.Black);
                host.Shown += (s, e) =>
                {
                    // Navigate comes before SetParent, so the host must hold the address and load
                    // it once it is attached.
                    Send(host.Handle, new iemessage { Command = iemessage.Op.Navigate, StrParam = url });
                    Send(host.Handle, new iemessage { Command = iemessage.Op.SetOwnerPID, IntParam = owner.Id });
                    Send(host.Handle, new iemessage { Command = iemessage.Op.SetParent, LongParam = (long)parent.Handle });
                };
                Application.Run(host);
            });
            ui.Start();
            iemessage answer;
            Assert.True(messages.TryTake(out answer, 20000));
            Assert.Equal(iemessage.Op.AddressChanged, answer.Command);
            Assert.Equal(url, answer.StrParam);
            // The host's exit ends Application.Run, so the UI thread should finish within the 10 s
            // join.
            owner.Kill();
            owner.WaitForExit();
            Assert.True(ui.Join(10000));
        }

        private static void Send(IntPtr hwnd, iemessage msg)
        {
            Win32.SendWindowsStringMessage(hwnd, msg.ToXml());
        }
    }
}
