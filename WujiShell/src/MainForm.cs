using System;
using System.Windows.Forms;

namespace WujiShell
{
    internal sealed class MainForm : Form
    {
        public MainForm()
        {
            Text = Program.ProductName;
        }

        /// <summary>
        /// Called on the SingleInstance listener's thread, so it moves to the UI thread first.
        /// </summary>
        public void ActivateFromSecondLaunch()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ActivateFromSecondLaunch));
                return;
            }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }
    }
}
