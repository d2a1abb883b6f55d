/*
 * Starts the plug-in once against a temporary stop-list file, then reaches its private panels,
 * fields and handler by reflection to check layout, list contents, button icons, hiding and
 * logging. Start writes the file and initialises the API before it creates the plug-in, then waits
 * until all three panels run their dialogs. Each read or change of a panel goes through On, which
 * runs it on that panel's own UI thread. All tests share the one plug-in and file, so the test
 * that rewrites the stop list puts the original back in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Win32;
using Resto.Front.Api;
using Resto.Front.Api.Data.Screens;
using Xunit;

namespace RenviNo.SyrvePOS.StopListMonitorPlugin
{
    // One plug-in for all tests, created as the host creates it; its threads live as long as the run.
    public class PluginTests
    {
        /// <summary>
        /// Two products at 0 (Borscht, Pelmeni) go to the zero panel and two above it (Olivier
        /// salad 3, Kvass 12.5) to the amounts panel, so both start non-empty.
        /// </summary>
        private const string StopList = "Borscht;0\nPelmeni;0\nOlivier salad;3\nKvass;12.5\n";
        private static readonly string stopListFile = Path.GetTempFileName();
        /// <summary>
        /// Declared after stopListFile because static initialisers run in textual order, and Start
        /// needs the file name already set.
        /// </summary>
        private static readonly StopListMonitorPlugin plugin = Start();

        private static StopListMonitorPlugin Start()
        {
            File.WriteAllText(stopListFile, StopList);
            PluginContext.Init(stopListFile);
            new Form().Dispose(); // as the host has shown its own window before (stubs/Host)
            var started = new StopListMonitorPlugin();
            // Polls up to 100 times at 100 ms, about ten seconds, until every panel reports Modal,
            // meaning its ShowDialog is running; ?. covers a field not yet assigned, and on
            // timeout the plug-in is returned anyway.
            for (int i = 0; i < 100 && !Panels.All(name => Field<Form>(started, name)?.Modal == true); i++)
            {
                Thread.Sleep(100);
            }

            return started;
        }

        private static string[] Panels => new[] { "formRemainingControls", "formProductsRemainingZero", "formProductsRemainingAmounts" };

        /// <summary>
        /// Finds only non-public instance fields declared on the runtime type; a wrong name makes
        /// GetField return null and GetValue then throws.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        // Reads or changes a panel of the plug-in on the panel's own thread.
        private static T On<T>(string panel, Func<Form, T> read)
        {
            var form = Field<Form>(plugin, panel);
            // Invoke blocks until the delegate has run on the thread that owns the form, so the
            // caller gets its result.
            return (T)form.Invoke(new Func<T>(() => read(form)));
        }

        /// <summary>
        /// Copies the list on the panel's thread, so RefreshData cannot change it while the
        /// assertion reads it.
        /// </summary>
        private static string[] Items(string panel) => On(panel, form => Field<List<string>>(form, "listProducts").ToArray());

        // Writes the stop list and reloads both product panels.
        private static void Load(string stopList)
        {
            File.WriteAllText(stopListFile, stopList);
            // Returns 0 only because On needs a result type.
            On("formProductsRemainingZero", form => { ((FormProductsRemaining)form).RefreshData(); return 0; });
            On("formProductsRemainingAmounts", form => { ((FormProductsRemaining)form).RefreshData(); return 0; });
        }

        [Fact]
        public void StartShowsThreePanelsAtTheLayoutFilledFromTheStopList()
        {
            // Strip at x 10, width 64; then a 10 px gap: 10 + 64 + 10 = 84, and 84 + 588 + 10 =
            // 682 for the second panel.
            Assert.Equal(new Rectangle(10, 135, 64, 864), On("formRemainingControls", form => form.Bounds));
            Assert.Equal(new Rectangle(84, 135, 588, 864), On("formProductsRemainingZero", form => form.Bounds));
            Assert.Equal(new Rectangle(682, 135, 588, 864), On("formProductsRemainingAmounts", form => form.Bounds));
            Assert.NotEmpty(Items("formProductsRemainingZero"));
            Assert.NotEmpty(Items("formProductsRemainingAmounts"));
        }

        [Fact]
        public void ProductPanelsSplitTheStopListAndShowOnlyTheLatest()
        {
            try
            {
                // Coffee's 0.0 parses to a decimal equal to 0, so it joins Tea; Water's 0.5 is not
                // 0 and shows with its amount.
                Load("Tea;0\nCoffee;0.0\nJuice;2\nWater;0.5\n");
                Assert.Equal(new[] { "Tea", "Coffee" }, Items("formProductsRemainingZero"));
                Assert.Equal(new[] { "Juice: 2", "Water: 0.5" }, Items("formProductsRemainingAmounts"));

                // An empty file yields no products, so both lists must be cleared rather than keep
                // the previous ones.
                Load("");
                Assert.Empty(Items("formProductsRemainingZero"));
                Assert.Empty(Items("formProductsRemainingAmounts"));
            }
            finally
            {
                Load(StopList);
            }
        }

        [Fact]
        public void StripButtonSwapsItsIconOnEachClick()
        {
            Func<Image> click = () => On("formRemainingControls", form =>
            {
                SimpleButton button = ((FormRemainingControls)form).imageButton;
                button.PerformClick();
                return button.ImageOptions.Image;
            });

            // Assert.Same checks the very image instances held by the plug-in: expand after the
            // first click, collapse after the second.
            Assert.Same(Field<Image>(plugin, "imgExpand"), click());
            Assert.Same(Field<Image>(plugin, "imgCollapse"), click());
        }

        [Fact]
        public void RefusedLicenceKeepsThePanelsHiddenOnTheLockScreen()
        {
            PluginContext.Notifications.ScreenChanged.OnNext(new LockScreen());
            Thread.Sleep(1000);
            Assert.All(Panels, name => Assert.Equal(0, On(name, form => form.Opacity)));
        }

        [Fact]
        public void SessionLockAndUnlockAreLogged()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The handler is private and no real session switch can happen here, so it is
                // called directly with a null sender.
                MethodInfo handler = typeof(StopListMonitorPlugin).GetMethod("OnSessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
                handler.Invoke(plugin, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock) });
                handler.Invoke(plugin, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock) });
            }
            finally
            {
                Console.SetOut(console);
            }

            // Log.Info writes to Console, which is redirected above; removing empty entries drops
            // the text after the last newline.
            Assert.Equal(new[] { "State: SessionLock", "State: SessionUnlock" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void HidingAndShowingAPanelKeepsItsDialogRunning()
        {
            // setVisible changes only Opacity, so the panel's thread must stay alive and its
            // dialog stay modal after hiding and showing.
            On("formProductsRemainingZero", form => { ((FormProductsRemaining)form).setVisible(false); return 0; });
            On("formProductsRemainingZero", form => { ((FormProductsRemaining)form).setVisible(true); return 0; });
            Thread.Sleep(500);
            Assert.True(Field<Thread>(plugin, "threadRemainingZero").IsAlive);
            Assert.True(On("formProductsRemainingZero", form => form.Modal));
        }
    }
}
