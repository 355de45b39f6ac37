using System.Drawing;
using System.Windows.Forms;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// The wait window shown while the application container is built on another thread. It has
    /// no progress bar (see CreateApplicationContainerEquivalent); the caller closes it when the
    /// work is done, from the work's thread through Invoke.
    /// </summary>
    public class GettingAppInfoForm : Form
    {
        public GettingAppInfoForm()
        {
            Label message = new Label();
            message.Text = "Getting application information. Please wait...";
            message.Font = new Font("Verdana", 9F);
            message.TextAlign = ContentAlignment.MiddleCenter;
            message.Dock = DockStyle.Fill;

            Text = "Configure Applications";
            ClientSize = new Size(360, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Controls.Add(message);
            // The work may end before the window is shown; with its handle made here, the end of
            // the work is always passed to this thread to close the window.
            CreateHandle();
        }
    }
}
