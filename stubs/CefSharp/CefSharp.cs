// Stand-in for the CefSharp Chromium engine, with only the members VDashboard calls.
// No network and no JavaScript: loading an address keeps back/forward history and raises the
// load events on another thread; a screenshot is a white bitmap with the address drawn on it;
// host calls and scripts are written to the console, and host calls repaint.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public enum PaintElementType { View, Popup }

    public enum PopupBlending { Main, Popup, Blend }

    public enum MouseButtonType { Left, Middle, Right }

    public enum KeyEventType { RawKeyDown, KeyDown, KeyUp, Char }

    [Flags]
    public enum CefEventFlags { None = 0 }

    public struct KeyEvent
    {
        public KeyEventType Type;
        public CefEventFlags Modifiers;
        public int WindowsKeyCode;
        public int NativeKeyCode;
        public bool IsSystemKey;
        public bool FocusOnEditableField;
    }

    public class CefSettings
    {
        public bool PersistSessionCookies { get; set; }
        public string CachePath { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Empty here; in CefSharp it adds command-line switches for faster off-screen rendering.
        /// </summary>
        public void SetOffScreenRenderingBestPerformanceArgs()
        {
        }
    }

    public class BrowserSettings
    {
        public int DefaultFontSize { get; set; }
        public int DefaultFixedFontSize { get; set; }
        public int MinimumFontSize { get; set; }
        public CefState JavascriptOpenWindows { get; set; }
        public bool OffScreenTransparentBackground { get; set; }
    }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }
    }

    public class RequestContext
    {
        public RequestContext(RequestContextSettings settings)
        {
        }
    }

    public interface IRegisterCdmCallback
    {
    }

    public static class Cef
    {
        /// <summary>
        /// A plain TaskFactory, so its tasks run on the thread pool, not on CEF's UI thread as in
        /// CefSharp.
        /// </summary>
        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory();

        public static bool Initialize(CefSettings settings)
        {
            Console.WriteLine("Cef: initialized");
            return true;
        }

        /// <summary>
        /// Registers nothing here, unlike CefSharp, which registers the Widevine module at that
        /// path.
        /// </summary>
        public static void RegisterWidevineCdm(string path, IRegisterCdmCallback callback = null)
        {
        }

        public static void Shutdown()
        {
            Console.WriteLine("Cef: shut down");
        }
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public interface IBrowserHost
    {
        void Invalidate(PaintElementType type);
        void SendFocusEvent(bool setFocus);
        void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers);
        void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers);
        void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers);
        void SendKeyEvent(KeyEvent keyEvent);
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
        void CloseBrowser(bool forceClose);
    }

    public interface IWebBrowser
    {
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        IBrowser GetBrowser();
        void Load(string url);
    }
}

namespace CefSharp.Internals
{
    public static class TaskExtensions
    {
        public static void TrySetResultAsync<T>(this TaskCompletionSource<T> taskCompletionSource, T result)
        {
            Task.Run(() => taskCompletionSource.TrySetResult(result));
        }
    }
}

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IWebBrowser, IBrowser, IBrowserHost, IFrame, IDisposable
    {
        readonly List<string> history = new List<string>();
        int current = -1;

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler NewScreenshot;

        public Size Size { get; set; } = new Size(1366, 768);
        public bool IsBrowserInitialized { get; private set; }
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;
        public bool IsMain => true;

        public ChromiumWebBrowser(string address, BrowserSettings browserSettings, RequestContext requestContext, bool automaticallyCreateBrowser)
        {
            IsBrowserInitialized = automaticallyCreateBrowser;
            if (automaticallyCreateBrowser)
            {
                history.Add(address);
                current = 0;
                // The first load completes once the code waits for it.
                Task.Run(() =>
                {
                    SpinWait.SpinUntil(() => LoadingStateChanged != null);
                    Navigate(address);
                });
            }
        }

        public void Load(string url)
        {
            lock (history)
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(url);
                current++;
            }

            Task.Run(() => Navigate(url));
        }

        /// <summary>
        /// No check here: at the first page the index becomes -1 and this throws, whereas CefSharp
        /// does nothing when the browser cannot go back.
        /// </summary>
        public void Back()
        {
            string url = history[--current];
            Task.Run(() => Navigate(url));
        }

        public void Forward()
        {
            string url = history[++current];
            Task.Run(() => Navigate(url));
        }

        void Navigate(string url)
        {
            lock (history)
            {
                Console.WriteLine("Browser: loading " + url);
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
                FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs { Frame = this });
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = this, HttpStatusCode = 200 });
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
                Console.WriteLine("Browser: loaded " + url);
                Paint();
            }
        }

        // A new frame: after a load, and after any host call that would repaint a page.
        void Paint()
        {
            NewScreenshot?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Never null here; CefSharp returns null when no frame has been painted yet.
        /// </summary>
        public Bitmap ScreenshotOrNull(PopupBlending blend = PopupBlending.Main)
        {
            var bitmap = new Bitmap(Size.Width, Size.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 24))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(history[current], font, Brushes.Black, 20, 20);
            }

            return bitmap;
        }

        /// <summary>
        /// Both arguments are ignored; in CefSharp, ignoreExistingScreenshot waits for the next
        /// paint instead of taking the last frame.
        /// </summary>
        public Task<Bitmap> ScreenshotAsync(bool ignoreExistingScreenshot = false, PopupBlending blend = PopupBlending.Main)
        {
            return Task.Run(() => ScreenshotOrNull(blend));
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            Console.WriteLine("Browser: bound " + name);
        }

        /// <summary>
        /// Only the length is printed; the script does not run as it would in CefSharp.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            Console.WriteLine("Browser: ran a script of " + script.Length + " characters");
        }

        public void SetZoomLevel(double zoomLevel)
        {
            Console.WriteLine("Browser: zoom " + zoomLevel);
        }

        /// <summary>
        /// Does nothing here; CefSharp stops the page load.
        /// </summary>
        public void Stop()
        {
        }

        public IBrowser GetBrowser() => this;

        public IBrowserHost GetHost() => this;

        public void CloseBrowser(bool forceClose)
        {
            IsBrowserInitialized = false;
        }

        public void Dispose()
        {
        }

        public void Invalidate(PaintElementType type)
        {
            Console.WriteLine("Host: invalidate " + type);
            Paint();
        }

        public void SendFocusEvent(bool setFocus)
        {
            Console.WriteLine("Host: focus " + setFocus);
        }

        public void SendMouseMoveEvent(int x, int y, bool mouseLeave, CefEventFlags modifiers)
        {
            Console.WriteLine($"Host: mouse move {x} {y}");
            Paint();
        }

        public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers)
        {
            Console.WriteLine($"Host: mouse {mouseButtonType} {(mouseUp ? "up" : "down")} {x} {y}");
            Paint();
        }

        public void SendMouseWheelEvent(int x, int y, int deltaX, int deltaY, CefEventFlags modifiers)
        {
            Console.WriteLine($"Host: mouse wheel {deltaX} {deltaY} at {x} {y}");
            Paint();
        }

        public void SendKeyEvent(KeyEvent keyEvent)
        {
            Console.WriteLine($"Host: key {keyEvent.Type} {keyEvent.WindowsKeyCode}");
            Paint();
        }
    }
}
