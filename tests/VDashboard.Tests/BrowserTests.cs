using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Xunit;

namespace VDashboard.Tests
{
    public class BrowserFixture
    {
        public BrowserFixture()
        {
            Browser.Init(Dispatcher.CurrentDispatcher);
            SpinWait.SpinUntil(() => Browser.Initialized, 10000);
        }

        // Waits for the page that the action loads.
        public static async Task Loaded(Action action)
        {
            Task loaded = Browser.LoadPageAsync(Browser.browserInstance);
            action();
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

            await BrowserFixture.Loaded(() => Browser.LoadPageAsync(Browser.browserInstance, "http://second.example/"));
            Assert.True(Browser.browserInstance.CanGoBack);
            Assert.False(Browser.browserInstance.CanGoForward);

            await BrowserFixture.Loaded(Browser.Back);
            Assert.True(Browser.browserInstance.CanGoForward);

            await BrowserFixture.Loaded(Browser.Forward);
            Assert.False(Browser.browserInstance.CanGoForward);
        }
    }
}
