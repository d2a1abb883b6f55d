using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Resto.Front.Api;

// ReSharper disable once CheckNamespace
namespace RenviNo.SyrvePOS.StopListMonitorPlugin
{
    // One product panel: with zero set, the stop-list products whose remaining amount is 0; else the
    // other products with their remaining amount.
    public class FormProductsRemaining : Form
    {
        private readonly bool zero;
        private readonly List<string> listProducts = new List<string>();

        public FormProductsRemaining(bool zero)
        {
            this.zero = zero;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
        }

        public void RefreshData()
        {
            listProducts.Clear();
            foreach (var product in PluginContext.Operations.GetStopListProductsRemainingAmounts())
            {
                if ((product.Value == 0) == zero)
                {
                    listProducts.Add(zero ? product.Key.Name : product.Key.Name + ": " + product.Value);
                }
            }

            Invalidate();
        }

        // The list is drawn here rather than held in a ListBox: under Mono, list boxes on several UI
        // threads measure their text on one shared context at once and crash.
        protected override void OnPaint(PaintEventArgs e)
        {
            for (int i = 0; i < listProducts.Count; i++)
            {
                e.Graphics.DrawString(listProducts[i], Font, SystemBrushes.ControlText, 4, 4 + i * Font.Height);
            }
        }

        // Opacity, not Visible or Hide(): those would end the ShowDialog that runs for the form's life.
        // It is set only on a change, as the plug-in calls this up to five times a second.
        public void setVisible(bool visible)
        {
            if (Opacity != (visible ? 1 : 0))
            {
                Opacity = visible ? 1 : 0;
            }
        }
    }
}
