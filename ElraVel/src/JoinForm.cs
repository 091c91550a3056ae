/*
 * Collects a join code, checks it with JoinCode.TryParse, saves it through a SetupForm, enrols
 * with ApiService and tests the connection, then closes with OK. The code comes from the
 * constructor (Connect then starts by itself once the window is shown), from the clipboard, or
 * from typing. While that async work runs, SetBusy locks the controls, and progress and errors go
 * to the single status label. The Advanced button opens SetupForm as a dialog instead and treats
 * its OK as a success too.
 */
using ElraVel.Core;
using ElraVel.Engine;
using ElraVel.UI;
using Serilog;

namespace ElraVel
{
    /// <summary>
    /// A deliberately small window whose whole job is to connect one computer to a server: paste the
    /// join code the dashboard made, press Connect, and the program does the rest. It saves the
    /// join code, tells the server this computer exists, checks that the server answers, and only
    /// then closes.
    ///
    /// The full settings window is still here one click away for the cases that need it: changing
    /// settings on a computer that is already connected, or joining somewhere without a code.
    /// </summary>
    public class JoinForm : Form
    {
        /// <summary>
        /// Kept exactly as passed, with null meaning none; it is trimmed only when copied into the
        /// text box.
        /// </summary>
        private readonly string _givenCode;

        private System.ComponentModel.IContainer components;
        private Panel _panelTop;
        private FormGlyph _glyph;
        private Label _lblTitle;
        private Panel _card;
        private Label _lblPrompt;
        private TextBox _txtCode;
        private Label _lblStatus;
        private Button _btnAdvanced;
        private Button _btnCancel;
        private Button _btnConnect;

        public JoinForm()
            : this(null)
        {
        }

        /// <summary>
        /// When the form is started with a valid join code already filled in, there is nothing for
        /// the person to type at all: the connection starts by itself. Opening this with an empty
        /// code is the ordinary way in.
        /// </summary>
        public JoinForm(string givenCode)
        {
            _givenCode = givenCode;
            InitializeComponent();
            LoadAppIcon();
        }

        /// <summary>
        /// Reads the icon from the Art folder beside the program; a missing file keeps the default
        /// icon, and load errors are only logged at debug level.
        /// </summary>
        private void LoadAppIcon()
        {
            try
            {
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
                if (File.Exists(iconPath))
                {
                    Icon = new Icon(iconPath);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not load the join window icon.");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Text = Strings.Get("Join_Window");
            _lblTitle.Text = Strings.Get("Join_Title");
            _lblPrompt.Text = Strings.Get("Join_Prompt");
            _btnConnect.Text = Strings.Get("Join_Connect");
            _btnCancel.Text = Strings.Get("Join_Cancel");
            _btnAdvanced.Text = Strings.Get("Join_Advanced");

            // A given code that fails to parse is not shown at all; the form falls through to the
            // clipboard check as if nothing were given.
            if (_givenCode != null && JoinCode.TryParse(_givenCode, out _, out _))
            {
                // Handed a code: fill it in and start at once. Shown rather than OnLoad so the
                // window is on the screen (and can surface an error) while the work happens.
                _txtCode.Text = _givenCode.Trim();
                Shown += (_, _) => _btnConnect.PerformClick();
                return;
            }

            // Opened with nothing in it: if the clipboard already holds a code, use it. If not,
            // leave it empty.
            try
            {
                // Clipboard access can throw, so any failure is logged and ignored; text is only
                // put in the box when it parses as a code, and then trimmed.
                var clipboard = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                if (JoinCode.TryParse(clipboard, out _, out _))
                {
                    _txtCode.Text = clipboard.Trim();
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not read the clipboard for a join code.");
            }

            // Focuses the code box so a paste or typing lands there; the auto-start path returns
            // before this.
            ActiveControl = _txtCode;
        }

        private void TxtCode_TextChanged(object sender, EventArgs e)
        {
            // Any edit clears the previous error or progress text. Setting the text in OnLoad also
            // fires this, which is harmless.
            ShowStatus("", false);
        }

        private async void BtnConnect_Click(object sender, EventArgs e)
        {
            // On a bad code the reason becomes a readable message, and the whole text is selected
            // so the next paste replaces it.
            if (!JoinCode.TryParse(_txtCode.Text, out var code, out var problem))
            {
                ShowStatus(Describe(problem), true);
                _txtCode.Focus();
                _txtCode.SelectAll();
                return;
            }

            // Only the host name is shown in messages, without the scheme, port or path.
            var server = new Uri(code.ServerUrl).Host;
            SetBusy(true);
            ShowStatus(Strings.Get("Join_Checking", server), false);

            try
            {
                // Save the join code first; the enrolment and the connection test below come after it.
                using (var setup = new SetupForm())
                {
                    if (!setup.SaveJoinCode(code, out var saveProblem))
                    {
                        ShowStatus(Strings.Get("Join_NotSaved", saveProblem), true);
                        return;
                    }
                }

                Log.Information("Joined {Server} with a join code.", code.ServerUrl);

                var api = new ApiService();
                // Exceptions from enrolment or the test land in the catch below, even though the
                // code has already been saved by then.
                await api.EnsureEnrolledAsync();

                if (!await api.TestConnectionAsync())
                {
                    // Saved and enrolled, but the server is not answering. Say so and let the person
                    // choose: Yes finishes anyway, No keeps the window open.
                    Log.Warning("Saved the join code, but {Server} did not answer the connection test.", code.ServerUrl);
                    var result = MessageBox.Show(this, Strings.Get("Join_Unreachable", server), Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (result != DialogResult.Yes)
                    {
                        ShowStatus("", false);
                        return;
                    }
                }

                // OK tells the caller this was a success. The Cancel button closes with
                // DialogResult.Cancel through its own DialogResult setting.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Joining with a join code failed.");
                ShowStatus(Strings.Get("Join_NotSaved", ex.Message), true);
            }
            finally
            {
                // The success path calls Close, and a modelessly shown form is disposed by that,
                // so its controls are only touched while the form still exists.
                if (!IsDisposed)
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// SetupForm is disposed when the dialog returns, whatever its result.
        /// </summary>
        private void BtnAdvanced_Click(object sender, EventArgs e)
        {
            // The full settings window: for a computer that is already connected, or for joining
            // somewhere without handing it a code. OK there is a success the same way Connect is;
            // Cancel keeps the join window here.
            using (var setup = new SetupForm())
            {
                if (setup.ShowDialog(this) == DialogResult.OK)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        private static string Describe(JoinCodeProblem problem)
        {
            // Any problem not listed here, including future values, gets the generic damaged-code
            // message.
            return problem switch
            {
                JoinCodeProblem.Empty => Strings.Get("Join_Empty"),
                JoinCodeProblem.NotACode => Strings.Get("Join_NotACode"),
                JoinCodeProblem.BadAddress => Strings.Get("Join_BadAddress"),
                JoinCodeProblem.NoSecret => Strings.Get("Join_NoSecret"),
                _ => Strings.Get("Join_Damaged"),
            };
        }

        /// <summary>
        /// Locks every button and the text box so a second Connect can't start another join while
        /// the first is awaiting. Connect is recoloured by hand because its dark fill is set
        /// explicitly.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _btnConnect.Enabled = !busy;
            _btnAdvanced.Enabled = !busy;
            _btnCancel.Enabled = !busy;
            _txtCode.ReadOnly = busy;
            UseWaitCursor = busy;
            _btnConnect.BackColor = busy ? ModernUi.Border : ModernUi.Ink;
        }

        private void ShowStatus(string message, bool isError)
        {
            // An empty message with isError false is how the label is cleared.
            _lblStatus.ForeColor = isError ? ModernUi.Danger : ModernUi.Muted;
            _lblStatus.Text = message;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer container, if one was created, before the base form disposes
            // its controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer texts here are overwritten by localized strings in OnLoad. AcceptButton and
        /// CancelButton make Enter press Connect and Esc press Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            _panelTop = new Panel();
            _glyph = new FormGlyph();
            _lblTitle = new Label();
            _card = new Panel();
            _lblPrompt = new Label();
            _txtCode = new TextBox();
            _lblStatus = new Label();
            _btnAdvanced = new Button();
            _btnCancel = new Button();
            _btnConnect = new Button();
            _panelTop.SuspendLayout();
            _card.SuspendLayout();
            SuspendLayout();
            //
            // _panelTop
            //
            _panelTop.BackColor = Color.FromArgb(246, 246, 246);
            _panelTop.Controls.Add(_glyph);
            _panelTop.Controls.Add(_lblTitle);
            _panelTop.Dock = DockStyle.Top;
            _panelTop.Location = new Point(0, 0);
            _panelTop.Name = "_panelTop";
            _panelTop.Size = new Size(480, 56);
            _panelTop.TabIndex = 0;
            //
            // _glyph
            //
            _glyph.Glyph = "Monitor";
            _glyph.Location = new Point(18, 12);
            _glyph.Name = "_glyph";
            _glyph.Size = new Size(32, 32);
            _glyph.TabIndex = 0;
            _glyph.TabStop = false;
            //
            // _lblTitle
            //
            _lblTitle.AutoSize = true;
            _lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            _lblTitle.ForeColor = Color.FromArgb(24, 24, 24);
            _lblTitle.Location = new Point(58, 16);
            _lblTitle.Name = "_lblTitle";
            _lblTitle.Size = new Size(191, 21);
            _lblTitle.TabIndex = 1;
            _lblTitle.Text = "Connect to your server";
            //
            // _card
            //
            _card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _card.BackColor = Color.White;
            _card.Controls.Add(_lblPrompt);
            _card.Controls.Add(_txtCode);
            _card.Controls.Add(_lblStatus);
            _card.Location = new Point(18, 66);
            _card.Name = "_card";
            _card.Size = new Size(444, 150);
            _card.TabIndex = 1;
            //
            // _lblPrompt
            //
            _lblPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblPrompt.ForeColor = Color.FromArgb(24, 24, 24);
            _lblPrompt.Location = new Point(14, 12);
            _lblPrompt.Name = "_lblPrompt";
            _lblPrompt.Size = new Size(416, 40);
            _lblPrompt.TabIndex = 0;
            _lblPrompt.Text = "Paste the join code from the dashboard's \"Add a computer\" page, then press Connect.";
            //
            // _txtCode
            //
            _txtCode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtCode.BorderStyle = BorderStyle.FixedSingle;
            _txtCode.Font = new Font("Consolas", 9.75F);
            _txtCode.ForeColor = Color.FromArgb(24, 24, 24);
            _txtCode.Location = new Point(14, 58);
            _txtCode.Name = "_txtCode";
            _txtCode.Size = new Size(416, 23);
            _txtCode.TabIndex = 1;
            _txtCode.TextChanged += TxtCode_TextChanged;
            //
            // _lblStatus
            //
            _lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblStatus.ForeColor = Color.FromArgb(99, 99, 99);
            _lblStatus.Location = new Point(14, 90);
            _lblStatus.Name = "_lblStatus";
            _lblStatus.Size = new Size(416, 52);
            _lblStatus.TabIndex = 2;
            //
            // _btnAdvanced
            //
            _btnAdvanced.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnAdvanced.BackColor = Color.White;
            _btnAdvanced.Cursor = Cursors.Hand;
            _btnAdvanced.FlatAppearance.BorderColor = Color.FromArgb(214, 214, 214);
            _btnAdvanced.FlatStyle = FlatStyle.Flat;
            _btnAdvanced.ForeColor = Color.FromArgb(24, 24, 24);
            _btnAdvanced.Location = new Point(18, 232);
            _btnAdvanced.Name = "_btnAdvanced";
            _btnAdvanced.Size = new Size(140, 34);
            _btnAdvanced.TabIndex = 4;
            _btnAdvanced.Text = "Advanced settings...";
            _btnAdvanced.UseVisualStyleBackColor = false;
            _btnAdvanced.Click += BtnAdvanced_Click;
            //
            // _btnCancel
            //
            _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCancel.BackColor = Color.White;
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.DialogResult = DialogResult.Cancel;
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(214, 214, 214);
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.ForeColor = Color.FromArgb(24, 24, 24);
            _btnCancel.Location = new Point(250, 232);
            _btnCancel.Name = "_btnCancel";
            _btnCancel.Size = new Size(100, 34);
            _btnCancel.TabIndex = 3;
            _btnCancel.Text = "Cancel";
            _btnCancel.UseVisualStyleBackColor = false;
            //
            // _btnConnect
            //
            _btnConnect.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnConnect.BackColor = Color.FromArgb(24, 24, 24);
            _btnConnect.Cursor = Cursors.Hand;
            _btnConnect.FlatAppearance.BorderColor = Color.FromArgb(24, 24, 24);
            _btnConnect.FlatStyle = FlatStyle.Flat;
            _btnConnect.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _btnConnect.ForeColor = Color.White;
            _btnConnect.Location = new Point(362, 232);
            _btnConnect.Name = "_btnConnect";
            _btnConnect.Size = new Size(100, 34);
            _btnConnect.TabIndex = 2;
            _btnConnect.Text = "Connect";
            _btnConnect.UseVisualStyleBackColor = false;
            _btnConnect.Click += BtnConnect_Click;
            //
            // JoinForm
            //
            AcceptButton = _btnConnect;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(246, 246, 246);
            CancelButton = _btnCancel;
            ClientSize = new Size(480, 282);
            Controls.Add(_btnConnect);
            Controls.Add(_btnCancel);
            Controls.Add(_btnAdvanced);
            Controls.Add(_card);
            Controls.Add(_panelTop);
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "JoinForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Set up ElraVel";
            _panelTop.ResumeLayout(false);
            _panelTop.PerformLayout();
            _card.ResumeLayout(false);
            _card.PerformLayout();
            ResumeLayout(false);
        }
    }
}
