using System.Windows.Forms;
using DevExpress.XtraEditors;

// ReSharper disable once CheckNamespace
namespace RenviNo.SyrvePOS.StopListMonitorPlugin
{
    // The 64 px strip on the left with the button that collapses and expands the product panels.
    public class FormRemainingControls : Form
    {
        public SimpleButton imageButton = new SimpleButton { Dock = DockStyle.Fill };

        public FormRemainingControls()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Controls.Add(imageButton);
        }

        // The strip has no data of its own: it only redraws itself.
        public void RefreshData()
        {
            Refresh();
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
