/*
 * Drives the Browser and Injection code to check page navigation and the overlay link end to end.
 * A single fixture, shared by the Browser collection, clears the frame file, sets up the browser
 * and starts the pipe listener once, since both hold static state. xUnit runs the tests of one
 * collection one after another, so they share this browser and its history. WithOverlay connects a
 * client pipe as an overlay and waits until Injection has taken it and later dropped it. Loaded
 * waits for the page load that an action starts.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VShared;
using Xunit;

namespace VDashboard.Tests
{
    public class BrowserFixture
    {
        public static readonly string imagePath = Path.Combine(Path.GetTempPath(), "VImage-0");

        public BrowserFixture()
        {
            // Removes a frame file left from an earlier run, so the frame test must see one
            // written now; File.Delete does nothing when the file is missing.
            File.Delete(imagePath);
            Browser.Init(Dispatcher.CurrentDispatcher);
            Injection.Start();
            // A timeout here does not fail anything; the first test asserts Initialized itself.
            SpinWait.SpinUntil(() => Browser.Initialized, 10000);
        }

        // Connects an overlay for the time of use; its slot empties when it leaves.
        public static async Task WithOverlay(Func<PipeStream, Task> use)
        {
            using (var overlay = new NamedPipeClientStream(".", IPCMessage.PipeName, PipeDirection.InOut))
            {
                overlay.Connect(10000);
                // currentInjectee turns non-null only once the listener has taken this connection,
                // which can be after Connect returns.
                Assert.True(SpinWait.SpinUntil(() => Injection.currentInjectee != null, 10000));
                await use(overlay);
            }

            // Disposing the client ends Serve's read loop, which clears the slot; waiting until
            // every slot is empty keeps the next test from seeing this overlay.
            Assert.True(SpinWait.SpinUntil(() => Injection.currentInjectee == null && Array.TrueForAll(Injection.injectees, injectee => injectee == null), 10000));
        }

        // Waits for the page that the action loads.
        public static async Task Loaded(Action action)
        {
            // The task is taken before the action runs, so it already exists when the load the
            // action starts comes in.
            Task loaded = Browser.LoadPageAsync(Browser.browserInstance);
            action();
            // WhenAny gives whichever task finishes first, so a load that never comes fails after
            // ten seconds instead of hanging the test.
            Assert.Same(loaded, await Task.WhenAny(loaded, Task.Delay(10000)));
        }
    }

    [CollectionDefinition("Browser")]
    public class BrowserCollection : ICollectionFixture<BrowserFixture>
    {
    }

    [Collection("Browser")]
    public class BrowserTests
    {
        [Fact]
        public async Task StartPageComesUpThenBackAndForwardMoveBetweenPages()
        {
            Assert.True(Browser.Initialized);
            Assert.NotNull(Browser.browserHost);

            // After this load the history has the start page and this one, so back is possible and
            // forward is not.
            await BrowserFixture.Loaded(() => Browser.LoadPageAsync(Browser.browserInstance, "http://second.example/"));
            Assert.True(Browser.browserInstance.CanGoBack);
            Assert.False(Browser.browserInstance.CanGoForward);

            await BrowserFixture.Loaded(Browser.Back);
            Assert.True(Browser.browserInstance.CanGoForward);

            await BrowserFixture.Loaded(Browser.Forward);
            Assert.False(Browser.browserInstance.CanGoForward);
        }
    }

    [Collection("Browser")]
    public class InjectionTests
    {
        [Fact]
        public Task OverlayGetsPageLoadedAndAFrameOfTheBrowsersSize()
        {
            return BrowserFixture.WithOverlay(async overlay =>
            {
                // Read blocks, so it runs on the pool, and it starts before the load so that the
                // message sent for that load is caught.
                Task<IPCMessage> received = Task.Run(() => IPCMessage.Read(overlay));
                await BrowserFixture.Loaded(() => Browser.LoadPageAsync(Browser.browserInstance, "http://third.example/"));
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
                Assert.Equal("pageLoaded", ((IPCMessageString)received.Result).data);

                var size = Browser.browserInstance.Size;
                var header = new int[4];
                // Waits for a frame whose fourth int, the width, matches the browser. E.g. a 1366
                // by 768 browser must give height 768 and stride 5464, four bytes per pixel.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(BrowserFixture.imagePath) && ReadHeader(header)[3] == size.Width, 10000));
                Assert.Equal(new[] { size.Height, size.Width * 4 }, new[] { header[1], header[2] });
            });
        }

        [Fact]
        public Task BackAndForwardEventsFromTheOverlayMoveTheBrowser()
        {
            return BrowserFixture.WithOverlay(async overlay =>
            {
                await BrowserFixture.Loaded(() => Browser.LoadPageAsync(Browser.browserInstance, "http://fourth.example/"));

                // The event travels through the pipe to Injection.Handle, which calls
                // Browser.Back, and Loaded waits for the load that follows.
                await BrowserFixture.Loaded(() => Send(overlay, BrowserEvent.Type.BACK));
                Assert.True(Browser.browserInstance.CanGoForward);

                await BrowserFixture.Loaded(() => Send(overlay, BrowserEvent.Type.FORWARD));
                Assert.False(Browser.browserInstance.CanGoForward);
            });
        }

        static void Send(Stream overlay, BrowserEvent.Type type)
        {
            new IPCMessageBrowserEvent(new BrowserEvent { type = type }).WriteTo(overlay);
        }

        // Id, Height, Stride, Width
        static int[] ReadHeader(int[] header)
        {
            // FileShare.ReadWrite lets the file be opened while another handle still writes to it.
            using (var reader = new BinaryReader(new FileStream(BrowserFixture.imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                for (int i = 0; i < header.Length; i++)
                {
                    header[i] = reader.ReadInt32();
                }
            }

            return header;
        }
    }
}
