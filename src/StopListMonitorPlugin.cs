/*
 * Shows three always-on-top windows over the host POS while its lock screen is open. One is a
 * narrow strip with a collapse button, and the other two are product-remaining lists built with
 * true and with false. Each window runs a modal message loop on its own STA thread. Screen-change
 * notifications record the current screen and show or hide the windows. An interval thread
 * re-checks visibility every 200 ms and periodically refreshes the lists. Every cross-thread touch
 * goes through BeginInvoke, and Dispose removes both event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Design;
using DevExpress.Utils.Svg;
using DevExpress.XtraEditors;
using Microsoft.Win32;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Screens;

// ReSharper disable once CheckNamespace
namespace RenviNo.SyrvePOS.StopListMonitorPlugin
{
    [PluginLicenseModuleId(19011701)]
    public class StopListMonitorPlugin : IFrontPlugin
    {
        private const string PLUGIN_NAME = "Smart Stop List";
        private const string PLUGIN_UUID = "IZJJ-TLRR-WZFS-0FUXV";
        private readonly SmartLicenseClient licenseClient;

        /// <summary>
        /// Each of these three fields is assigned on its own form thread, so it stays null until
        /// that thread has started, and readers must check for null.
        /// </summary>
        private FormRemainingControls formRemainingControls;
        private FormProductsRemaining formProductsRemainingAmounts;
        private FormProductsRemaining formProductsRemainingZero;
        private Thread threadRemainingControls;
        private Thread threadRemainingAmounts;
        private Thread threadRemainingZero;
        private Thread threadInterval;
        // Set while the interval loop may run. The loop waits on it at the top of each tick, so it
        // never stops inside a BeginInvoke call.
        private readonly ManualResetEvent intervalRunning = new ManualResetEvent(true);
        private IDisposable screenChangedSubscription;
        /// <summary>
        /// Captured once in the constructor, so every later layout uses the primary screen's size
        /// at that moment.
        /// </summary>
        private Rectangle screenDimensions;
        /// <summary>
        /// Null when no matching process was found; the interval loop then skips the minimized
        /// check.
        /// </summary>
        private Process syrvePosProcess;
        private Image imgCollapse;
        private Image imgExpand;
        /// <summary>
        /// Toggled by the strip's button. The interval loop reads it to show the two list windows
        /// only while it is false.
        /// </summary>
        private bool collapsed;

        /// <summary>
        /// Win32 call that returns true when the given window is minimized.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        private bool licenseCurrentState = true;
        /// <summary>
        /// Type name of the last screen reported by the host. It stays "UnknownScreen" until the
        /// first notification, and the interval loop hides the windows until it reads "LockScreen".
        /// </summary>
        private string currentScreen = "UnknownScreen";

        public StopListMonitorPlugin()
        {
            licenseClient = new SmartLicenseClient(PLUGIN_NAME, PLUGIN_UUID);

            // For example, 1920×1080 gives a top of 135 and a height of 864 for each window
            // (1080/8 and 1080/1.25).
            screenDimensions = Screen.PrimaryScreen.Bounds;
            Guid currentRestaurantCrmId = PluginContext.Operations.GetHostRestaurant().CrmId;

            WindowsFormsSettings.ScrollUIMode = ScrollUIMode.Touch;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Icons are loaded from an icons folder beside the plugin assembly. A missing file
            // fails here, before any thread starts.
            SvgBitmap expandSvg = SvgBitmap.FromFile(pluginDir + "\\icons\\expand.svg");
            SvgBitmap collapseSvg = SvgBitmap.FromFile(pluginDir + "\\icons\\collapse.svg");
            // Both icons are rendered once at scale 1 with no palette. The resulting images are
            // reused by every button toggle.
            imgExpand = expandSvg.Render((ISvgPaletteProvider)null, 1, DefaultBoolean.Default, DefaultBoolean.Default);
            imgCollapse = collapseSvg.Render((ISvgPaletteProvider)null, 1.0, DefaultBoolean.Default, DefaultBoolean.Default);
            // Keeps the first running process whose lower-cased name contains the searched text.
            // Its main window is later tested for being minimized.
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName.ToLower().Contains("iikofront"))
                {
                    syrvePosProcess = p;
                    break;
                }
            }

            // Windows Forms needs an STA thread. Each form thread blocks in ShowDialog and ends
            // when that dialog closes.
            threadRemainingControls = new Thread(OnThreadRemainingControls);
            threadRemainingControls.SetApartmentState(ApartmentState.STA);
            threadRemainingControls.Start();

            threadRemainingZero = new Thread(OnThreadRemainingZero);
            threadRemainingZero.SetApartmentState(ApartmentState.STA);
            threadRemainingZero.Start();

            threadRemainingAmounts = new Thread(OnThreadRemainingAmounts);
            threadRemainingAmounts.SetApartmentState(ApartmentState.STA);
            threadRemainingAmounts.Start();

            // The timer thread hosts no form, so it needs no STA apartment. Its loop never exits.
            threadInterval = new Thread(OnThreadInterval);
            threadInterval.Start();

            // Subscribed after the form threads exist, so that a screen change sees them running.
            screenChangedSubscription = PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged);

            // Only logs session lock and unlock; it does not affect the windows.
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        /// <summary>
        /// Runs on the host's notification thread, so every form change is marshalled with
        /// BeginInvoke and only when the form's handle exists.
        /// </summary>
        private void OnScreenChanged(IScreen screen)
        {
            // Recorded before the license check, so the interval loop sees the latest screen even
            // when the license check fails.
            currentScreen = screen.GetType().Name;

            // When unlicensed, the windows are neither shown nor hidden here; the interval loop
            // hides them on its next tick.
            if (!licenseClient.IsLicenseValid())
            {
                return;
            }

            if (screen.GetType().Name == "LockScreen")
            {
                // Releases the interval loop, which was paused when another screen was shown.
                intervalRunning.Set();

                // The field stays null until the form thread has assigned it. A new thread is only
                // started when the form's thread is no longer running; a form whose handle does not
                // exist yet is left to its thread.
                if (formRemainingControls == null && !threadRemainingControls.IsAlive)
                {
                    threadRemainingControls = new Thread(OnThreadRemainingControls);
                    threadRemainingControls.SetApartmentState(ApartmentState.STA);
                    threadRemainingControls.Start();
                }
                else if (formRemainingControls != null && formRemainingControls.IsHandleCreated)
                {
                    // Shows the window, refreshes its data and shows it again, all on the form's
                    // own thread.
                    formRemainingControls.BeginInvoke(new Action(() =>
                    {
                        formRemainingControls.setVisible(true);
                        formRemainingControls.RefreshData();
                        formRemainingControls.setVisible(true);
                    }));
                }

                if (formProductsRemainingZero == null && !threadRemainingZero.IsAlive)
                {
                    threadRemainingZero = new Thread(OnThreadRemainingZero);
                    threadRemainingZero.SetApartmentState(ApartmentState.STA);
                    threadRemainingZero.Start();
                }
                else if (formProductsRemainingZero != null && formProductsRemainingZero.IsHandleCreated)
                {
                    formProductsRemainingZero.BeginInvoke(new Action(() =>
                    {
                        formProductsRemainingZero.setVisible(true);
                        formProductsRemainingZero.RefreshData();
                        formProductsRemainingZero.setVisible(true);
                    }));
                }

                if (formProductsRemainingAmounts == null && !threadRemainingAmounts.IsAlive)
                {
                    threadRemainingAmounts = new Thread(OnThreadRemainingAmounts);
                    threadRemainingAmounts.SetApartmentState(ApartmentState.STA);
                    threadRemainingAmounts.Start();
                }
                else if (formProductsRemainingAmounts != null && formProductsRemainingAmounts.IsHandleCreated)
                {
                    formProductsRemainingAmounts.BeginInvoke(new Action(() =>
                    {
                        formProductsRemainingAmounts.setVisible(true);
                        formProductsRemainingAmounts.RefreshData();
                        formProductsRemainingAmounts.setVisible(true);
                    }));
                }
            }
            else
            {
                // Pauses the interval loop at its next tick so it stops re-showing windows, then
                // hides all three windows directly.
                intervalRunning.Reset();

                if (formRemainingControls != null && formRemainingControls.IsHandleCreated)
                {
                    formRemainingControls.BeginInvoke(new Action(() =>
                    {
                        formRemainingControls.setVisible(false);
                    }));
                }

                if (formProductsRemainingZero != null && formProductsRemainingZero.IsHandleCreated)
                {
                    formProductsRemainingZero.BeginInvoke(new Action(() =>
                    {
                        formProductsRemainingZero.setVisible(false);
                    }));
                }

                if (formProductsRemainingAmounts != null && formProductsRemainingAmounts.IsHandleCreated)
                {
                    formProductsRemainingAmounts.BeginInvoke(new Action(() =>
                    {
                        formProductsRemainingAmounts.setVisible(false);
                    }));
                }
            }
        }

        private void OnThreadRemainingControls()
        {
            formRemainingControls = new FormRemainingControls();
            formRemainingControls.MinimumSize = new Size(64, 64);
            // The strip is 64 px wide at x = 10, ending at 74 and leaving a 10 px gap before the
            // first list at x = 84.
            formRemainingControls.Top = screenDimensions.Height / 8;
            formRemainingControls.Left = 10;
            formRemainingControls.Width = 64;
            formRemainingControls.Height = (int)(screenDimensions.Height / 1.25);

            formRemainingControls.setVisible(true);
            // The click handler runs on this form's thread and only flips the shared collapsed
            // flag and the icon.
            formRemainingControls.imageButton.Click += SwitcherClick;

            try
            {
                // Runs this thread's message loop. InvalidOperationException from it is swallowed,
                // so the thread just ends and can be restarted on the next lock screen.
                formRemainingControls.ShowDialog();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Swaps the button icon to match the new state: expand while collapsed, collapse
        /// otherwise.
        /// </summary>
        private void SwitcherClick(object sender, EventArgs e)
        {
            collapsed = !collapsed;

            ((SimpleButton)sender).ImageOptions.Image = collapsed ? imgExpand : imgCollapse;
        }

        private void OnThreadRemainingZero()
        {
            // Splits two thirds of the screen width, minus the 84 px left edge, between the two
            // lists. At 1920 px this gives (1280 − 84)/2 − 10 = 588.
            int w = (int)(((screenDimensions.Width / 1.5) - 84) / 2) - 10;

            formProductsRemainingZero = new FormProductsRemaining(true);
            formProductsRemainingZero.Top = screenDimensions.Height / 8;
            formProductsRemainingZero.Left = 84;
            formProductsRemainingZero.Width = w;
            formProductsRemainingZero.Height = (int)(screenDimensions.Height / 1.25);
            formProductsRemainingZero.TopMost = true;
            formProductsRemainingZero.TopLevel = true;
            formProductsRemainingZero.RefreshData();

            try
            {
                formProductsRemainingZero.ShowDialog();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OnThreadRemainingAmounts()
        {
            int w = (int)(((screenDimensions.Width / 1.5) - 84) / 2) - 10;

            formProductsRemainingAmounts = new FormProductsRemaining(false);
            formProductsRemainingAmounts.Top = screenDimensions.Height / 8;
            // Starts 10 px after the first list ends. With w = 588, the first list spans 84–672
            // and this one spans 682–1270.
            formProductsRemainingAmounts.Left = w + 94;
            formProductsRemainingAmounts.Width = w;
            formProductsRemainingAmounts.Height = (int)(screenDimensions.Height / 1.25);
            formProductsRemainingAmounts.TopMost = true;
            formProductsRemainingAmounts.TopLevel = true;
            formProductsRemainingAmounts.RefreshData();

            try
            {
                formProductsRemainingAmounts.ShowDialog();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Each tick takes about 200 ms plus its work. The counter cycles 0 to 80, so the lists
        /// refresh once every 81 ticks, about 16 s.
        /// </summary>
        private void OnThreadInterval()
        {
            int i = 0;

            while (true)
            {
                // Blocks here while another screen is active, so a paused loop never stops partway
                // through a tick.
                intervalRunning.WaitOne();

                try
                {
                    // Hides everything when the POS window is minimized, the screen is not the
                    // lock screen, or the license is invalid.
                    if ((syrvePosProcess != null && IsIconic(syrvePosProcess.MainWindowHandle)) || currentScreen != "LockScreen" || !licenseClient.IsLicenseValid())
                    {
                        if (formRemainingControls != null)
                        {
                            // These calls do not check IsHandleCreated. BeginInvoke on a form
                            // without a handle throws InvalidOperationException, which the catch
                            // below absorbs so the tick continues.
                            formRemainingControls.BeginInvoke(new Action(() =>
                            {
                                formRemainingControls.setVisible(false);
                            }));
                        }

                        if (formProductsRemainingZero != null)
                        {
                            formProductsRemainingZero.BeginInvoke(new Action(() =>
                            {
                                formProductsRemainingZero.setVisible(false);
                            }));
                        }

                        if (formProductsRemainingAmounts != null)
                        {
                            formProductsRemainingAmounts.BeginInvoke(new Action(() =>
                            {
                                formProductsRemainingAmounts.setVisible(false);
                            }));
                        }
                    }
                    else
                    {
                        if (currentScreen == "LockScreen")
                        {
                            if (formRemainingControls != null)
                            {
                                formRemainingControls.BeginInvoke(new Action(() =>
                                {
                                    // The strip stays visible even when collapsed, so its button
                                    // can expand the lists again.
                                    formRemainingControls.setVisible(true);
                                }));
                            }

                            if (formProductsRemainingZero != null)
                            {
                                formProductsRemainingZero.BeginInvoke(new Action(() =>
                                {
                                    formProductsRemainingZero.setVisible(!collapsed);
                                }));
                            }

                            if (formProductsRemainingAmounts != null)
                            {
                                formProductsRemainingAmounts.BeginInvoke(new Action(() =>
                                {
                                    formProductsRemainingAmounts.setVisible(!collapsed);
                                }));
                            }
                        }
                    }

                    // Refreshes run on the form threads through BeginInvoke, whether the windows
                    // are shown or hidden.
                    if (i == 80)
                    {
                        if (formProductsRemainingZero != null)
                        {
                            formProductsRemainingZero.BeginInvoke(new Action(() =>
                            {
                                formProductsRemainingZero.RefreshData();
                            }));
                        }

                        if (formProductsRemainingAmounts != null)
                        {
                            formProductsRemainingAmounts.BeginInvoke(new Action(() =>
                            {
                                formProductsRemainingAmounts.RefreshData();
                            }));
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }

                // Post-increment compares the old value. At 80 the counter resets to 0, so 80 is
                // reached again 81 ticks later.
                if (i++ == 80)
                {
                    i = 0;
                }

                Thread.Sleep(200);
            }
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                //I left my desk
                PluginContext.Log.Info("State: SessionLock");
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                //I returned to my desk
                PluginContext.Log.Info("State: SessionUnlock");
            }
        }

        /// <summary>
        /// Only unsubscribes from the two events. The form threads and the interval thread are not
        /// stopped here.
        /// </summary>
        public void Dispose()
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            screenChangedSubscription.Dispose();
        }
    }
}
