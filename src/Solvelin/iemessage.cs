using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Solvelin.AIEBrowser
{
    /// <summary>
    /// One message between the parent and the host, sent both ways as the XML that
    /// XmlSerializer writes for this class.
    /// </summary>
    public class iemessage
    {
        /// <summary>
        /// XmlSerializer writes these members by name, so renaming one breaks the other end of the
        /// channel even if the numbers stay the same.
        /// </summary>
        public enum Op
        {
            // Commands from the parent.
            NOP,
            SetParent,
            SetOwnerPID,
            Navigate,
            Refresh,
            GoForward,
            GoBack,
            JS_HostNotification,
            EvaluateScript,
            SetContextMenu,
            ShowDevTools,
            // Messages to the parent.
            AddressChanged,
            HTMLNotify,
            SpecialAce,
            MenuItemClicked,
            FKeyDown
        }

        public enum Notification
        {
            KeepAlive,
            Die
        }

        /// <summary>
        /// Built once and shared, because building an XmlSerializer is costly; Serialize and
        /// Deserialize may be called from several threads at once.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(iemessage));

        public Op Command { get; set; }
        public int IntParam { get; set; }
        public long LongParam { get; set; }
        public string StrParam { get; set; }
        public Notification NotifyCode { get; set; }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static iemessage FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Text that is not this XML throws InvalidOperationException; nothing in this
                // method catches it.
                return (iemessage)Serializer.Deserialize(reader);
            }
        }

        public static iemessage AddressChanged(string url)
        {
            return new iemessage { Command = Op.AddressChanged, StrParam = url };
        }

        public static iemessage HTMLNotify(string text)
        {
            return new iemessage { Command = Op.HTMLNotify, StrParam = text };
        }

        public static iemessage SpecialAce(string url)
        {
            return new iemessage { Command = Op.SpecialAce, StrParam = url };
        }

        public static iemessage MenuItemClicked(string tag)
        {
            return new iemessage { Command = Op.MenuItemClicked, StrParam = tag };
        }

        public static iemessage FKeyDown(int keyCode, long modifiers)
        {
            return new iemessage { Command = Op.FKeyDown, IntParam = keyCode, LongParam = modifiers };
        }

        /// <summary>
        /// Builds a strip from &lt;menu&gt;&lt;item name="tag" text="Caption"/&gt;...&lt;/menu&gt;.
        /// Returns null for empty text or text that is not such XML.
        /// </summary>
        public static ContextMenuStrip DeserializeMenuStrip(string xml, EventHandler onClick)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException)
            {
                return null;
            }

            // LoadXml throws for text with no root element, so DocumentElement cannot be null
            // here.
            if (doc.DocumentElement.Name != "menu")
            {
                return null;
            }

            var strip = new ContextMenuStrip();
            // GetElementsByTagName searches every depth, so nested items are added too, in
            // document order. A missing name or text attribute gives an empty string.
            foreach (XmlElement element in doc.DocumentElement.GetElementsByTagName("item"))
            {
                var item = new ToolStripMenuItem(element.GetAttribute("text"));
                item.Name = element.GetAttribute("name");
                // Every item shares one handler, which tells the items apart by the sender's Name,
                // that is, the tag.
                item.Click += onClick;
                strip.Items.Add(item);
            }
            return strip;
        }
    }
}
