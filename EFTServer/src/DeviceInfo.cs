using System.Collections.Generic;
using System.Windows.Forms;

namespace EFTServer
{
    /// <summary>
    /// Shows the lines the terminal gave about itself.
    /// </summary>
    public class DeviceInfo : Form
    {
        public DeviceInfo(List<string> lines)
        {
            Text = "Terminal info";
            var list = new ListBox { Dock = DockStyle.Fill };
            // Null lines show an empty list.
            list.Items.AddRange((lines ?? new List<string>()).ToArray());
            var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(list);
            Controls.Add(close);
            // Enter and Esc both close the window.
            AcceptButton = CancelButton = close;
            ClientSize = new System.Drawing.Size(400, 300);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
