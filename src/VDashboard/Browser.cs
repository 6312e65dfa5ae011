/*
 * Runs one off-screen Chromium browser and publishes its rendered frames to a named shared-memory
 * buffer while an injectee is current. Page-load and focus events go out as IPC messages queued on
 * every injectee. Init prepares the CDM DLL and the CEF settings, initializes CEF, and then starts
 * BrowserInitAsync without awaiting it. That method loads the first page, pushes two initial
 * screenshots, and only then subscribes to NewScreenshot and sets Initialized. Each frame goes
 * through UpdateWebTexture, which drops repeats and disposes the previous bitmap, and then
 * UpdateImageBuffer, which writes a header followed by raw pixels.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Internals;
using CefSharp.OffScreen;
using ICSharpCode.SharpZipLib.Zip;
using SharedMemory;
using VShared;

namespace VDashboard
{
    static class Browser
    {
        /// <summary>
        /// Off-screen viewport size in pixels, applied to the browser before the first load
        /// completes.
        /// </summary>
        static int browserHeight = 1200;
        static int browserWidth = 1200;

        /// <summary>
        /// Becomes true only at the end of BrowserInitAsync, after the two initial screenshots and
        /// the NewScreenshot subscription.
        /// </summary>
        public static bool Initialized;

        /// <summary>
        /// Last bitmap accepted by UpdateWebTexture; it is kept so that the same instance arriving
        /// again is ignored, and it is disposed when replaced.
        /// </summary>
        static System.Drawing.Bitmap oldBitmap;

        /// <summary>
        /// Registered as callbackObj so page script can call onFocus and onBlur, which broadcast
        /// focusOn and focusOff to every injectee.
        /// </summary>
        private class JSCallback
        {
            public void onFocus()
            {
                SendMessage(new IPCMessageString("focusOn"));
            }

            public void onBlur()
            {
                SendMessage(new IPCMessageString("focusOff"));
            }
        }

        /// <summary>
        /// Set the first time a frame's first pixel byte is non-zero, and never reset.
        /// </summary>
        static bool hasSaved;
        /// <summary>
        /// Frame counter written into each ImageDetails header; it is incremented before each write
        /// attempt, so a frame skipped on lock timeout leaves a gap in the sequence.
        /// </summary>
        static int id;

        public static IBrowserHost browserHost { get; private set; }

        public static ChromiumWebBrowser browserInstance;
        static RequestContext requestContext;

        /// <summary>
        /// Created on the first frame that reaches UpdateImageBuffer, sized for that frame, under
        /// the name VImage-0.
        /// </summary>
        static BufferReadWrite imageBuffer;

        /// <summary>
        /// Any failure while fetching or extracting the DLL is swallowed, so startup continues
        /// without it.
        /// </summary>
        public static void Init(System.Windows.Threading.Dispatcher dispatcher)
        {
            try
            {
                string executablePath = ".\\";
                string cdm = Path.Combine(executablePath, "widevinecdm.dll");
                // Downloads the zip only when the DLL is absent, extracts it into the working
                // directory and deletes the zip; this must finish before RegisterWidevineCdm below
                // reads that directory.
                if (!File.Exists(cdm))
                {
                    string package = "widevinecdm.zip";
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(widevineURL, package);
                    }
                    FastZip fastZip = new FastZip();
                    fastZip.ExtractZip(package, executablePath, null);
                    File.Delete(package);
                }
            }
            catch (Exception)
            {
            }

            // Session cookies persist in browserCache across runs, and windowless rendering is
            // what the off-screen browser needs.
            CefSharp.CefSettings cefSettings = new CefSharp.CefSettings
            {
                PersistSessionCookies = true,
                CachePath = "browserCache",
                WindowlessRenderingEnabled = true
            };
            cefSettings.CefCommandLineArgs.Add("enable-media-stream", "1");
            cefSettings.CefCommandLineArgs.Add("enable-speech-input", "1");
            cefSettings.SetOffScreenRenderingBestPerformanceArgs();

            CefSharp.Cef.RegisterWidevineCdm(".\\", null);

            try
            {
                // A failed initialization is only logged; BrowserInitAsync still runs afterwards.
                CefSharp.Cef.Initialize(cefSettings);
            }
            catch (Exception ex)
            {
                VConsole.WriteLine("Could not initialize browser: " + ex.Message);
            }

            // async void and not awaited, so Init returns before the first page has loaded;
            // Initialized signals completion.
            Browser.BrowserInitAsync();
        }

        /// <summary>
        /// Enqueues the same message object on every injectee in the list and skips null entries.
        /// </summary>
        static void SendMessage(IPCMessage message)
        {
            foreach (var injectee in Injection.injectees)
            {
                if (null!=injectee)
                {
                    injectee.messages.Enqueue(message);
                }
            }
        }

        const string widevineURL = @"https://dl.google.com/widevine-cdm/903-win-x64.zip";

        /// <summary>
        /// Order matters here. The JS object is registered before the first load so the page can
        /// reach it. The handlers are attached before LoadPageAsync waits. NewScreenshot is
        /// subscribed only after two explicit screenshots have gone through UpdateWebTexture.
        /// </summary>
        static async void BrowserInitAsync()
        {
            BrowserSettings browserSettings = new BrowserSettings()
            {
                DefaultFontSize = 20,
                DefaultFixedFontSize = 20,
                MinimumFontSize = 20,
                JavascriptOpenWindows = CefState.Enabled,
                OffScreenTransparentBackground = false,
            };

          requestContext = new RequestContext(new RequestContextSettings
            {
                CachePath = "browserCache"
            });
            
            browserInstance = new CefSharp.OffScreen.ChromiumWebBrowser(@"http://vendor.example/invr", browserSettings, requestContext, true);
            
            browserInstance.RegisterJsObject("callbackObj", new JSCallback());
            
            // FrameLoadEnd injects this script on every successful main-frame load; it is read
            // once here.
            keyboardFocusScript = File.ReadAllText(resourcePath + @"\KeyboardFocus.js");
            browserInstance.FrameLoadStart += (s, args) =>
            {
                var currentBrowser = (ChromiumWebBrowser)s;
                if (args.Frame.IsMain)
                {
                    // The zoom is reapplied at the start of every main-frame load, so navigation
                    // does not reset it.
                    currentBrowser.SetZoomLevel(1.34);
                }
            };
            browserInstance.Size = new System.Drawing.Size(browserWidth, browserHeight);
            browserInstance.FrameLoadEnd += Browser_FrameLoadEnd;
            // No address is passed, so this only waits for the constructor's initial URL to finish
            // loading.
            await LoadPageAsync(browserInstance);

            
            // Awaiting an empty delegate queued on CEF's UI-thread task factory resumes only after
            // that thread has run it.
            await Cef.UIThreadTaskFactory.StartNew(delegate
            {
            });
            await browserInstance.ScreenshotAsync(true, PopupBlending.Main).ContinueWith(ProcessBitmap);

            // Invalidating the view forces a repaint between the two initial screenshots.
            browserInstance.GetBrowser().GetHost().Invalidate(PaintElementType.View);

            await browserInstance.ScreenshotAsync(true, PopupBlending.Main).ContinueWith(ProcessBitmap);

            browserInstance.NewScreenshot += Browser_NewScreenshot;
            

            Initialized = true;
        }

        private static void Browser_NewScreenshot(object sender, EventArgs e)
        {
            System.Drawing.Bitmap pageScreenshot = browserInstance.ScreenshotOrNull(PopupBlending.Main);
            UpdateWebTexture(pageScreenshot);
        }

        /// <summary>
        /// Completes the task on the first LoadingStateChanged where IsLoading is false, then
        /// detaches the handler so later loads do not touch the finished source. The handler is
        /// attached before Load, so an immediate state change is not missed. Without an address,
        /// the task waits on whatever load is already in progress.
        /// </summary>
        public static Task LoadPageAsync(IWebBrowser browser, string address = null)
        {
            var tcs = new TaskCompletionSource<bool>();
            EventHandler<LoadingStateChangedEventArgs> handler = null;
            handler = (sender, args) =>
                        {
                            //Wait for while page to finish loading not just the first frame
                            if (!args.IsLoading)
                            {
                                browser.LoadingStateChanged -= handler;
                                tcs.TrySetResultAsync(true);
                            }
                        };
            browser.LoadingStateChanged += handler;

            if (!string.IsNullOrEmpty(address))
            {
                browser.GetBrowser().GetHost().Invalidate(PaintElementType.View);
                browser.Load(address);
            }
            return tcs.Task;
        }

        static string keyboardFocusScript;
        static void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Only 2xx main-frame loads inject the focus script, give the browser focus and
            // broadcast pageLoaded; sub-frames and error responses are ignored.
            if (e.Frame.IsMain && e.HttpStatusCode>=200 && e.HttpStatusCode<300)
            {
                if (!string.IsNullOrEmpty(keyboardFocusScript))
                {
                    browserInstance.ExecuteScriptAsync(keyboardFocusScript);
                }
                browserInstance.GetBrowser().GetHost().SendFocusEvent(true);
                SendMessage(new IPCMessageString("pageLoaded"));
            }
        }

        private const string resourcePath = @".\resources";
        static void ProcessBitmap(Task<System.Drawing.Bitmap> task)
        {
            // Runs as a continuation, so Result does not block; a faulted screenshot task rethrows
            // here wrapped in an AggregateException.
            UpdateWebTexture(task.Result);
        }

        /// <summary>
        /// A frame is dropped when it is null or the same instance as the last one. When no
        /// injectee is current, the frame still replaces oldBitmap but is not written to shared
        /// memory.
        /// </summary>
        static void UpdateWebTexture(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return;
            }

            if (bitmap == oldBitmap)
            {
                return;
            }

            if (browserHost == null)
            {
                browserHost = browserInstance.GetBrowser().GetHost();
            }

            if (Injection.currentInjectee != null)
            {
                UpdateImageBuffer(bitmap);
            }

            oldBitmap?.Dispose();
            oldBitmap = bitmap;
        }

        /// <summary>
        /// Header at offset 0 of the shared buffer, followed by the pixel rows; Sequential layout
        /// keeps the four ints in this order, 16 bytes in all, and the reader must use the same
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ImageDetails
        {
            public int Id;
            public int Height;
            public int Stride;
            public int Width;
        }

        /// <summary>
        /// Example: a 1200×1200 frame at 4 bytes per pixel has Stride 4800, so size is 16 + 1200 ×
        /// 4800 = 5,760,016 bytes.
        /// </summary>
        static void UpdateImageBuffer(System.Drawing.Bitmap bitmap)
        {
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb
            );
            int size = FastStructure<ImageDetails>.Size + bitmapData.Height * bitmapData.Stride;
            if (null == imageBuffer)
            {
                imageBuffer = new BufferReadWrite("VImage-0", size);
            }

            ImageDetails details = new ImageDetails
            {
                Id = ++id,
                Height = bitmapData.Height,
                Stride = bitmapData.Stride,
                Width = bitmapData.Width
            };

            try
            {
                // Waits up to 100 ms for the lock; if the lock is not granted the frame is
                // skipped, and any exception while writing is swallowed.
                if (imageBuffer.AcquireWriteLock(100))
                {
                    imageBuffer.Write(ref details);
                    // Pixel rows are copied from Scan0 to an offset equal to the header size,
                    // directly after ImageDetails.
                    imageBuffer.Write(bitmapData.Scan0, size - FastStructure<ImageDetails>.Size,
                        FastStructure<ImageDetails>.Size);
                    imageBuffer.ReleaseWriteLock();
                }
            }
            catch
            {
                // do nothing
            }

            // Must be read before UnlockBits, after which Scan0 no longer points at valid pixel
            // data.
            bool somethingToSave = Marshal.ReadByte(bitmapData.Scan0) != 0;

            bitmap.UnlockBits(bitmapData);

            if (somethingToSave && !hasSaved)
            {
                hasSaved = true;
            }
        }

        /// <summary>
        /// Closes the shared buffer first, then stops, closes and disposes the browser only if it
        /// finished initializing, shuts CEF down and finally blocks the calling thread for 500 ms.
        /// </summary>
        public static void OnExit()
        {
            imageBuffer?.Close();
            imageBuffer?.Dispose();

            if (browserInstance != null && browserInstance.IsBrowserInitialized)
            {
                browserInstance.Stop();
                browserInstance.GetBrowser().CloseBrowser(true);
                browserInstance.Dispose();
            }

            CefSharp.Cef.Shutdown();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Does nothing when there is no history entry to move to.
        /// </summary>
        public static void Back()
        {
            if (browserInstance.CanGoBack)
            {
                browserInstance.Back();
            }
        }

        public static void Forward()
        {
            if (browserInstance.CanGoForward)
            {
                browserInstance.Forward();
            }
        }
    }
}
