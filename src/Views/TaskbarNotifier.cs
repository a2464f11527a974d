/*
 * Shows tray balloon notifications from a notify icon that lives on its own STA background thread
 * running a Windows Forms message loop. The first call to EnsureInitialized starts that thread
 * once. The thread builds the icon and then signals _iconReady, so ShowNotification, which waits
 * up to two seconds for that signal, can use _notifyIcon. Clicking a balloon brings the WPF
 * application's main window to the front through its dispatcher.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Diagnostics;

namespace OmnichannelSync.Views
{
    // Minimal taskbar notifier using System.Windows.Forms.NotifyIcon (global taskbar presence)
    public static class TaskbarNotifier
    {
        /// <summary>
        /// Assigned only on the icon thread, and stays null if building the icon fails or has not
        /// finished yet.
        /// </summary>
        private static NotifyIcon _notifyIcon;
        private static readonly object _syncLock = new object();
        private static bool _initialized = false;
        /// <summary>
        /// Signalled once the icon exists or its creation has failed, so waiters are released in
        /// either case.
        /// </summary>
        private static readonly ManualResetEventSlim _iconReady = new ManualResetEventSlim(false);

        public static void EnsureInitialized()
        {
            // This unlocked check skips the lock after the first call, and the second check inside
            // the lock stops two racing callers from starting two threads.
            if (_initialized) return;
            lock (_syncLock)
            {
                if (_initialized) return;
                // Set before the thread starts, so a failed start is never retried and later calls
                // return at once.
                _initialized = true;
                try
                {
                    // Create NotifyIcon on a dedicated STA thread
                    var uiThread = new Thread(() =>
                    {
                        try
                        {
                            Icon icon = null;
                            try
                            {
                                string exePath = Assembly.GetEntryAssembly()?.Location;
                                if (exePath == null)
                                {
                                    // When there is no entry assembly, the main module's file path
                                    // is used instead, and an empty or missing path skips icon
                                    // extraction.
                                    exePath = Process.GetCurrentProcess().MainModule?.FileName;
                                }
                                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                                {
                                    icon = Icon.ExtractAssociatedIcon(exePath);
                                }
                            }
                            catch { }

                            // Any failure reading the executable's icon falls back to the stock
                            // information icon.
                            if (icon == null)
                            {
                                icon = SystemIcons.Information;
                            }

                            _notifyIcon = new NotifyIcon
                            {
                                Icon = icon,
                                Visible = true,
                                Text = "InventoryPlus Marketplace Hub"
                            };

                            // The icon thread is a background thread that ends with the process, so
                            // at exit the icon is removed on this thread rather than left in the tray.
                            var iconContext = new WindowsFormsSynchronizationContext();
                            System.AppDomain.CurrentDomain.ProcessExit += (s, e) => iconContext.Send(_ => _notifyIcon.Dispose(), null);

                            // Restore main window when balloon click
                            _notifyIcon.BalloonTipClicked += (s, e) =>
                            {
                                try
                                {
                                    // The click event is raised on the icon thread, so the window
                                    // calls are marshalled synchronously to the WPF UI thread.
                                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                                    {
                                        var w = System.Windows.Application.Current?.MainWindow;
                                        if (w != null)
                                        {
                                            if (w.WindowState == System.Windows.WindowState.Minimized)
                                                w.WindowState = System.Windows.WindowState.Normal;
                                            w.Activate();
                                            // Setting Topmost and then clearing it raises the
                                            // window above others without leaving it pinned on
                                            // top.
                                            w.Topmost = true;
                                            w.Topmost = false;
                                            w.Focus();
                                        }
                                    });
                                }
                                catch { }
                            };
                            // Signalled before the loop starts, because Application.Run blocks
                            // until the loop ends.
                            _iconReady.Set();

                            // Run an application loop to host the NotifyIcon
                            Application.Run();
                        }
                        catch
                        {
                            // Releases waiters after a failure; ShowNotification then checks
                            // whether _notifyIcon was set.
                            _iconReady.Set();
                        }
                    });
                    // Windows Forms components need a single-threaded apartment, and the apartment
                    // must be set before Start.
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.IsBackground = true;
                    uiThread.Start();
                }
                catch { }
            }
        }

        /// <summary>
        /// Never throws: any failure, including one during initialization, is swallowed and the
        /// notification is skipped.
        /// </summary>
        public static void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeoutMs = 4000)
        {
            try
            {
                EnsureInitialized();
                // If the icon is not ready within two seconds, the notification is dropped rather
                // than blocking the caller for longer.
                _iconReady.Wait(2000);
                if (_notifyIcon != null)
                {
                    // A balloon needs tip text, so an empty message shows the title alone.
                    _notifyIcon.ShowBalloonTip(timeoutMs, title ?? "Marketplace Hub", string.IsNullOrEmpty(message) ? " " : message, icon);
                }
            }
            catch { }
        }
    }
}
