using System;
using System.Drawing;
using System.Windows.Forms;
using ElraVel.Core;

namespace ElraVel
{
    /// <summary>
    /// Shows this computer's ID and password for the person helping the
    /// user, and lets the user rotate the password.
    /// </summary>
    public sealed partial class AgentCredentialsForm : Form
    {
        private const int TextWidth = 360;
        private const int Gap = 12;

        private readonly Func<string> _rotate;

        public AgentCredentialsForm(Func<string> rotate)
        {
            _rotate = rotate;
            InitializeComponent();

            Text = ElraVel.Engine.Strings.Get("Credentials_Window");
            _explanation.Text = ElraVel.Engine.Strings.Get("Credentials_Explain");
            _idCaption.Text = ElraVel.Engine.Strings.Get("Credentials_Id");
            _passwordCaption.Text = ElraVel.Engine.Strings.Get("Credentials_Password");
            _refresh.Text = ElraVel.Engine.Strings.Get("Credentials_NewPassword");
            _close.Text = ElraVel.Engine.Strings.Get("Credentials_Close");
            ShowCredentials(SupportIdentity.Password);
            GrowToFitText();
        }

        /// <summary>
        /// The designer fixes the text block at 360x60, which truncates under
        /// a larger font, and fixes the form width. Wrap the introduction to
        /// the column, restack the fields below it and let the form grow to
        /// match.
        /// </summary>
        private void GrowToFitText()
        {
            Size minimum = ClientSize;
            int textWidth = LogicalToDeviceUnits(TextWidth);
            int gap = LogicalToDeviceUnits(Gap);

            _explanation.Size = new Size(textWidth, Math.Max(
                _explanation.Height,
                TextRenderer.MeasureText(_explanation.Text, _explanation.Font, new Size(textWidth, 0), TextFormatFlags.WordBreak).Height
                    + LogicalToDeviceUnits(6)));

            int y = _explanation.Bottom + gap * 2;
            y = StackField(_idCaption, _id, y);
            y = StackField(_passwordCaption, _password, y);

            y += gap;
            _refresh.Location = new Point(_refresh.Left, y);
            _close.Location = new Point(_refresh.Right + LogicalToDeviceUnits(8), y);

            int right = Math.Max(_close.Right, Math.Max(_explanation.Right, _password.Right));
            ClientSize = new Size(
                Math.Max(minimum.Width, right + Padding.Right),
                Math.Max(minimum.Height, _close.Bottom + Padding.Bottom));
        }

        /// <summary>Control.LogicalToDeviceUnits, which Mono lacks: the same scaling by the screen's DPI.</summary>
        private new int LogicalToDeviceUnits(int value) { using var screen = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(value * screen.DpiX / 96f); }

        private int StackField(Label caption, Label value, int y)
        {
            caption.Location = new Point(caption.Left, y);
            value.Location = new Point(value.Left, caption.Bottom + LogicalToDeviceUnits(2));
            return value.Bottom + LogicalToDeviceUnits(Gap);
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            ShowCredentials(_rotate());
        }

        private void Close_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ShowCredentials(string password)
        {
            _id.Text = SupportIdentity.FormatId(SupportIdentity.Id);
            _password.Text = password;
        }
    }
}
