// Stand-in for the Chromium engine (CefSharp): the types src/ names, holding only what it uses.
namespace CefSharp
{
    public static class Cef
    {
        /// <summary>
        /// Always true in this stub and nothing is set up; CefSharp's Initialize starts CEF and
        /// returns false when that fails.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public LogSeverity LogSeverity { get; set; }
    }

    public class BrowserSettings
    {
        public CefState ApplicationCache { get; set; }
        public CefState LocalStorage { get; set; }
        public string DefaultEncoding { get; set; }
        /// <summary>0xAARRGGBB</summary>
        public uint BackgroundColor { get; set; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    public class AddressChangedEventArgs : System.EventArgs
    {
        public string Address { get; set; }
    }

    public class Cookie
    {
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IContextMenuHandler { }
    public interface ILifeSpanHandler { }
    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IFrame { }
    public interface IContextMenuParams { }
    public interface IMenuModel { }
    public interface IRunContextMenuCallback { }
    public interface IRequestContext { }
    public interface ISslInfo { }
    public interface IRequestCallback { }
    public interface IAuthCallback { }
    public interface ISelectClientCertificateCallback { }
    public interface IResponse { }
    public interface IResponseFilter { }
    public interface IResourceRequestHandler { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IBrowserSettings { }

    public enum LogSeverity { Disable }
    public enum CefState { Enabled }
    public enum KeyType { RawKeyDown, KeyUp }
    public enum CefReturnValue { Continue }
    public enum CefMenuCommand { }
    public enum WindowOpenDisposition { }
    public enum CefErrorCode { }
    public enum CefTerminationStatus { }
    public enum UrlRequestStatus { }

    [System.Flags]
    public enum CefEventFlags
    {
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3
    }
}
