/*
 * Shows a borderless, topmost, semi-transparent bar while a remote session is active. Its
 * Disconnect and Chat clicks are forwarded as events, and it can shrink to a status-only strip.
 * The constructor sets the localized text and wires the handlers, then LayOutForText measures that
 * text once to fix the normal and collapsed sizes. ApplyLayout places the controls for whichever
 * state is current, and ToggleCollapse flips that state and lays out again. A left press on the
 * form or either label drags the window, and the bar is placed at the bottom-right corner when
 * first shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElraVel.Engine;
using ElraVel.UI;

namespace ElraVel
{
    public class SessionIndicatorForm : Form
    {
        /// <summary>Whether the bar is shrunk to a status-only strip.</summary>
        private bool _isCollapsed;
        private Size _normalSize;
        private Size _collapsedSize;
        private Size _buttonSize;
        /// <summary>One spacing value for every edge and every gap, everywhere.</summary>
        private const int Gap = 10;

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        private System.ComponentModel.IContainer? components;
        private Label _lblStatus = null!;
        private Label _lblUser = null!;
        private Button _btnDisconnect = null!;
        private Button _btnChat = null!;
        private Button _btnCollapse = null!;

        public event EventHandler? DisconnectRequested;
        public event EventHandler? ChatRequested;

        public SessionIndicatorForm(string connectedUser)
        {
            InitializeComponent();

            _lblUser.Text = Strings.Get("Indicator_Connected", connectedUser);
            _lblStatus.Text = Strings.Get("Indicator_Active");
            _btnDisconnect.Text = Strings.Get("Indicator_Disconnect");
            _btnChat.Text = Strings.Get("Indicator_Chat");

            _btnDisconnect.Click += (s, e) => DisconnectRequested?.Invoke(this, EventArgs.Empty);
            _btnChat.Click += (s, e) => ChatRequested?.Invoke(this, EventArgs.Empty);
            _btnCollapse.Click += (s, e) => ToggleCollapse();

            // Labels receive their own mouse events rather than passing them to the form, so each
            // label is hooked separately to keep them draggable.
            MouseDown += Draggable_MouseDown;
            _lblUser.MouseDown += Draggable_MouseDown;
            _lblStatus.MouseDown += Draggable_MouseDown;

            try
            {
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
                if (File.Exists(icoPath))
                    Icon = new Icon(icoPath);
            }
            catch { /* fall back to default icon */ }

            // This must run after the texts above are set, because PreferredSize measures the
            // current text.
            LayOutForText();
        }

        /// <summary>Size the bar by measurement, not by the designer
        /// canvas. Every label sizes to its own text at runtime and both the
        /// form and the buttons follow it. The designer values remain only as
        /// the minimum size; this runs on every construction.</summary>
        private void LayOutForText()
        {
            // Captured before any size changes, this designer client size becomes the floor for
            // the normal size.
            Size designerSize = ClientSize;

            // Measure with the text already set, not the designer's placeholder.
            _btnDisconnect.AutoSize = true;
            _btnChat.AutoSize = true;
            _btnDisconnect.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _btnChat.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _lblStatus.AutoSize = true;
            _lblUser.AutoSize = true;

            // Both buttons share one size. For example, preferred widths of 90 and 60 with height
            // 28 give 106 by 34 after the padding.
            _buttonSize = new Size(
                Math.Max(_btnDisconnect.PreferredSize.Width, _btnChat.PreferredSize.Width) + 16,
                Math.Max(_btnDisconnect.PreferredSize.Height, _btnChat.PreferredSize.Height) + 6);

            int labelColumn = Math.Max(_lblStatus.PreferredSize.Width, _lblUser.PreferredSize.Width);
            int labelRows = _lblStatus.PreferredSize.Height + _lblUser.PreferredSize.Height + Gap;

            // Back to fixed sizes; the buttons are filled in by ApplyLayout.
            _btnDisconnect.AutoSize = false;
            _btnChat.AutoSize = false;

            // The collapse button never auto-sizes, so its designer width is used as is.
            int collapseWidth = _btnCollapse.Width;
            // Example with a 200-wide label column, 106 by 34 buttons and a 37-wide collapse
            // button: the width is 10+200+10+106+10+37+10 = 383, below 498, so 498 is kept. The
            // button stack is 34*2+10 = 78, giving a height of 98, below 128, so 128 is kept.
            _normalSize = new Size(
                Math.Max(designerSize.Width, Gap + labelColumn + Gap + _buttonSize.Width + Gap + collapseWidth + Gap),
                Math.Max(designerSize.Height, Gap + Math.Max(labelRows, _buttonSize.Height * 2 + Gap) + Gap));
            // Collapsed is the top-left status label and the right-aligned
            // collapse button, nothing else.
            _collapsedSize = new Size(
                Gap + _lblStatus.PreferredSize.Width + Gap + collapseWidth + Gap,
                Gap + _lblStatus.PreferredSize.Height + Gap);

            ApplyLayout();
        }

        /// <summary>Current size + the two vertical buttons. Called
        /// from LayOutForText and again on every collapse toggle, so they never
        /// drift back to the hardcoded designer values.</summary>
        private void ApplyLayout()
        {
            Size size = _isCollapsed ? _collapsedSize : _normalSize;
            // The form has no border, so Size and ClientSize coincide.
            Size = size;

            const int m = Gap;
            _lblStatus.Location = new Point(m, m);

            if (_isCollapsed)
            {
                // Only the status label and the collapse button remain.
                _btnCollapse.Location = new Point(size.Width - _btnCollapse.Width - m, m);
                // In this state the other controls are hidden, so their positions are left as they
                // were.
                return;
            }

            // This depends on _lblStatus.Bottom, so the status label has to be placed first.
            _lblUser.Location = new Point(m, _lblStatus.Bottom + m);

            // Two same-sized buttons as one column, one Gap from the window top
            // and one Gap left of the collapse button.
            int buttonLeft = size.Width - _btnCollapse.Width - Gap - _buttonSize.Width - Gap;
            _btnDisconnect.SetBounds(buttonLeft, m, _buttonSize.Width, _buttonSize.Height);
            // Reading Bottom after the previous SetBounds stacks Chat one Gap below Disconnect.
            _btnChat.SetBounds(buttonLeft, _btnDisconnect.Bottom + m, _buttonSize.Width, _buttonSize.Height);

            _btnCollapse.Location = new Point(size.Width - _btnCollapse.Width - Gap, m);
        }

        /// <summary>Collapse hides the user label and the buttons and
        /// leaves one status word, so the bar stops covering host UI. The
        /// connection is unchanged.</summary>
        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;
            // The glyph says what a click does: "–" collapses,
            // "+" expands again.
            _btnCollapse.Text = _isCollapsed ? "+" : "–";
            _lblStatus.Text = Strings.Get(_isCollapsed ? "Indicator_Short" : "Indicator_Active");
            _lblUser.Visible = !_isCollapsed;
            _btnDisconnect.Visible = !_isCollapsed;
            _btnChat.Visible = !_isCollapsed;
            // Visibility changes before layout, so the resize never shows controls outside the
            // smaller strip.
            ApplyLayout();
        }

        private void SetPosition()
        {
            var wa = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
            // This uses the size at the moment of showing, 20 pixels in from the working area's
            // corner, and runs only from OnShown.
            Location = new Point(wa.Right - Width - 20, wa.Bottom - Height - 20);
        }

        private void Draggable_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                NativeMethods.ReleaseCapture();
                // Releasing capture and sending a caption press makes Windows run its own move
                // loop on the form's handle, even when a label was clicked.
                NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetPosition();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With FormBorderStyle.None the bar has no frame, so a one-pixel border is painted
            // here.
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ModernUi.Muted, ButtonBorderStyle.Solid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer positions and sizes set here are replaced by LayOutForText; only ClientSize
        /// 498 by 128 survives as the minimum.
        /// </summary>
        private void InitializeComponent()
        {
            _lblStatus = new Label();
            _lblUser = new Label();
            _btnDisconnect = new Button();
            _btnChat = new Button();
            _btnCollapse = new Button();
            SuspendLayout();
            //
            // _lblStatus
            //
            _lblStatus.AutoSize = true;
            _lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _lblStatus.ForeColor = Color.LimeGreen;
            _lblStatus.Location = new Point(19, 17);
            _lblStatus.Margin = new Padding(6, 0, 6, 0);
            _lblStatus.Name = "_lblStatus";
            _lblStatus.Size = new Size(255, 32);
            _lblStatus.TabIndex = 0;
            _lblStatus.Text = "Remote Session Active";
            //
            // _lblUser
            //
            _lblUser.AutoSize = true;
            _lblUser.Font = new Font("Segoe UI", 8F);
            _lblUser.ForeColor = Color.FromArgb(190, 208, 198);
            _lblUser.Location = new Point(19, 60);
            _lblUser.Margin = new Padding(6, 0, 6, 0);
            _lblUser.Name = "_lblUser";
            _lblUser.Size = new Size(220, 30);
            _lblUser.TabIndex = 1;
            _lblUser.Text = "Connected: Unknown";
            //
            // _btnDisconnect
            //
            _btnDisconnect.BackColor = Color.White;
            _btnDisconnect.Cursor = Cursors.Hand;
            _btnDisconnect.FlatAppearance.BorderColor = Color.White;
            _btnDisconnect.FlatStyle = FlatStyle.Flat;
            _btnDisconnect.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            _btnDisconnect.ForeColor = Color.FromArgb(11, 61, 32);
            _btnDisconnect.Location = new Point(279, 6);
            _btnDisconnect.Margin = new Padding(6, 6, 6, 6);
            _btnDisconnect.Name = "_btnDisconnect";
            _btnDisconnect.Size = new Size(149, 51);
            _btnDisconnect.TabIndex = 2;
            _btnDisconnect.Text = "Disconnect";
            _btnDisconnect.UseVisualStyleBackColor = false;
            //
            // _btnChat
            //
            _btnChat.BackColor = Color.FromArgb(11, 61, 32);
            _btnChat.Cursor = Cursors.Hand;
            _btnChat.FlatAppearance.BorderColor = Color.FromArgb(150, 170, 158);
            _btnChat.FlatStyle = FlatStyle.Flat;
            _btnChat.Font = new Font("Segoe UI", 8F);
            _btnChat.ForeColor = Color.White;
            _btnChat.Location = new Point(279, 60);
            _btnChat.Margin = new Padding(6, 6, 6, 6);
            _btnChat.Name = "_btnChat";
            _btnChat.Size = new Size(149, 51);
            _btnChat.TabIndex = 4;
            _btnChat.Text = "Chat";
            _btnChat.UseVisualStyleBackColor = false;
            //
            // _btnCollapse
            //
            _btnCollapse.BackColor = Color.FromArgb(11, 61, 32);
            _btnCollapse.Cursor = Cursors.Hand;
            _btnCollapse.FlatAppearance.BorderColor = Color.FromArgb(84, 110, 96);
            _btnCollapse.FlatStyle = FlatStyle.Flat;
            _btnCollapse.Font = new Font("Segoe UI", 9F);
            _btnCollapse.ForeColor = Color.FromArgb(205, 222, 212);
            _btnCollapse.Location = new Point(438, 6);
            _btnCollapse.Margin = new Padding(6, 6, 6, 6);
            _btnCollapse.Name = "_btnCollapse";
            _btnCollapse.Size = new Size(37, 43);
            _btnCollapse.TabIndex = 3;
            _btnCollapse.Text = "–";
            _btnCollapse.UseVisualStyleBackColor = false;
            //
            // SessionIndicatorForm
            //
            AutoScaleDimensions = new SizeF(13F, 32F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(11, 61, 32);
            ClientSize = new Size(498, 128);
            Controls.Add(_btnCollapse);
            Controls.Add(_btnChat);
            Controls.Add(_btnDisconnect);
            Controls.Add(_lblUser);
            Controls.Add(_lblStatus);
            FormBorderStyle = FormBorderStyle.None;
            Margin = new Padding(6, 6, 6, 6);
            Name = "SessionIndicatorForm";
            Opacity = 0.9D;
            ShowInTaskbar = false;
            Text = "Session Indicator";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
