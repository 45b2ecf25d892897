using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using EFTServer.Terminal;

namespace EFTServer
{
    /// <summary>
    /// Picks the terminal kind, names the device and edits its configuration. The result is in
    /// NewInterfaceName, NewDeviceName and NewConfiguration; Modified tells whether any changed.
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly string _terminalId;
        private readonly string _terminalInterface;
        private readonly string _savedConfiguration;
        private readonly IConfiguration _configuration;
        private readonly ComboBox _kind = new ComboBox { Left = 110, Top = 12, Width = 262, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _name = new TextBox { Left = 110, Top = 40, Width = 262 };
        private string _shownKind;
        private readonly PropertyGrid _grid = new PropertyGrid { Left = 12, Top = 70, Width = 360, Height = 300, ToolbarVisible = false };

        public SettingsForm(string terminalId, string terminalInterface, IConfiguration configuration)
        {
            _terminalId = terminalId;
            _terminalInterface = terminalInterface;
            _configuration = configuration;
            _savedConfiguration = Serialize(configuration);
            Text = "Settings";
            _kind.Items.AddRange(TerminalHelper.Terminals.Select(t => (object) t.Interface).ToArray());
            _kind.SelectedIndexChanged += (s, e) =>
            {
                // A device still named after its kind takes the name of the new kind.
                if (NewConfiguration != null && _name.Text == _shownKind)
                    _name.Text = NewInterfaceName;
                SelectKind(_shownKind = NewInterfaceName);
            };
            _kind.SelectedItem = terminalInterface;
            _name.Text = terminalId;
            var ok = new Button { Text = "OK", Left = 216, Top = 378, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 297, Top = 378, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Terminal:", Left = 12, Top = 15, Width = 95 }, _kind,
                new Label { Text = "Device name:", Left = 12, Top = 43, Width = 95 }, _name,
                _grid, ok, cancel
            });
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new System.Drawing.Size(384, 413);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
        }

        public string NewInterfaceName => (string) _kind.SelectedItem;

        public string NewDeviceName => string.IsNullOrWhiteSpace(_name.Text) ? NewInterfaceName : _name.Text.Trim();

        public IConfiguration NewConfiguration { get; private set; }

        public bool Modified => NewInterfaceName != _terminalInterface || NewDeviceName != _terminalId ||
                                Serialize(NewConfiguration) != _savedConfiguration;

        /// <summary>
        /// The running terminal's kind edits a copy of its configuration; another kind its saved
        /// configuration, or a new one.
        /// </summary>
        private void SelectKind(string terminalInterface)
        {
            if (terminalInterface == _terminalInterface)
            {
                using (var reader = new StringReader(_savedConfiguration))
                    NewConfiguration = (IConfiguration) new XmlSerializer(_configuration.GetType()).Deserialize(reader);
                NewConfiguration.OnSave = _configuration.OnSave;
                NewConfiguration.RefundPassword = _configuration.RefundPassword;
            }
            else
            {
                NewConfiguration = Tools.LoadConfig(terminalInterface, TerminalHelper.GetTerminalConfigType(terminalInterface));
            }
            _grid.SelectedObject = NewConfiguration;
        }

        private static string Serialize(IConfiguration configuration)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(configuration.GetType()).Serialize(writer, configuration);
                return writer.ToString();
            }
        }
    }
}
