using System.Drawing;
using System.Windows.Forms;

namespace MilestoneNetAx.Common
{
    public static class SDKHelper
    {
        /// <summary>
        /// Shows the message in the status label, in the given color, or in the label's own when it
        /// is null.
        /// </summary>
        public static void ShowStatusMsg(Label label, Color? color, string msg)
        {
            label.Text = msg;
            if (color.HasValue) label.ForeColor = color.Value;
            label.Visible = true;
            label.BringToFront();
        }
    }
}
