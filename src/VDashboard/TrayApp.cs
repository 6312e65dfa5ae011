/*
 * Runs the dashboard as a tray icon. Main sends a START diagnostic message, sets up the browser
 * with this thread's dispatcher, starts the overlay listener and runs the Windows Forms loop until
 * Exit. The menu shows a single bookmarks window, which is made again after OnBookmarksWindowClose
 * clears it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using VShared;

namespace VDashboard
{
    class TrayApp : ApplicationContext
    {
        // Typed as object so that the tray starts where WPF is missing (Mono).
        static object bookmarksWindow;
        readonly NotifyIcon trayIcon;

        /// <summary>
        /// Windows Forms and the WPF bookmarks window both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Util.SendDiagnosticMessage("START", Environment.OSVersion.VersionString);
            Browser.Init(Dispatcher.CurrentDispatcher);
            Injection.Start();
            Application.Run(new TrayApp());
        }

        TrayApp()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Bookmarks", null, (sender, e) => ShowBookmarks());
            menu.Items.Add("Exit", null, (sender, e) => Exit());
            trayIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "VDashboard",
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        static void ShowBookmarks()
        {
            if (bookmarksWindow == null)
            {
                var window = new Bookmarks();
                // Lets the WPF window take keyboard input while the Windows Forms loop runs the
                // thread.
                ElementHost.EnableModelessKeyboardInterop(window);
                window.Show();
                bookmarksWindow = window;
            }

            ((Bookmarks)bookmarksWindow).Activate();
        }

        public static void OnBookmarksWindowClose()
        {
            bookmarksWindow = null;
        }

        void Exit()
        {
            trayIcon.Visible = false;
            Browser.OnExit();
            ExitThread();
        }
    }
}
