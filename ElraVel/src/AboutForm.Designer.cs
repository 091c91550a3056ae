namespace ElraVel
{
    partial class AboutForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            _panelTop = new System.Windows.Forms.Panel();
            _glyph = new UI.FormGlyph();
            _lblHeader = new System.Windows.Forms.Label();
            _logoPictureBox = new System.Windows.Forms.PictureBox();
            labelProductName = new System.Windows.Forms.Label();
            labelVersion = new System.Windows.Forms.Label();
            labelCopyright = new System.Windows.Forms.Label();
            labelCompanyName = new System.Windows.Forms.Label();
            textBoxDescription = new System.Windows.Forms.TextBox();
            okButton = new System.Windows.Forms.Button();
            _panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_logoPictureBox).BeginInit();
            SuspendLayout();
            _panelTop.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            _panelTop.Controls.Add(_glyph);
            _panelTop.Controls.Add(_lblHeader);
            _panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            _panelTop.Location = new System.Drawing.Point(0, 0);
            _panelTop.Margin = new System.Windows.Forms.Padding(6);
            _panelTop.Name = "_panelTop";
            _panelTop.Size = new System.Drawing.Size(800, 85);
            _panelTop.TabIndex = 1;
            _lblHeader.AutoSize = true;
            _lblHeader.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            _lblHeader.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _lblHeader.Location = new System.Drawing.Point(102, 20);
            _lblHeader.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            _lblHeader.Name = "_lblHeader";
            _lblHeader.Size = new System.Drawing.Size(114, 45);
            _lblHeader.TabIndex = 0;
            _lblHeader.Text = "About";
            _glyph.Glyph = "Info";
            _glyph.Location = new System.Drawing.Point(28, 10);
            _glyph.Name = "_glyph";
            _glyph.Size = new System.Drawing.Size(60, 66);
            _glyph.TabIndex = 8;
            _glyph.TabStop = false;
            _logoPictureBox.Image = (System.Drawing.Image)resources.GetObject("_logoPictureBox.Image");
            _logoPictureBox.Location = new System.Drawing.Point(25, 104);
            _logoPictureBox.Name = "_logoPictureBox";
            _logoPictureBox.Size = new System.Drawing.Size(130, 130);
            _logoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            _logoPictureBox.TabIndex = 2;
            _logoPictureBox.TabStop = false;
            labelProductName.AutoSize = true;
            labelProductName.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            labelProductName.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            labelProductName.Location = new System.Drawing.Point(175, 104);
            labelProductName.Name = "labelProductName";
            labelProductName.Size = new System.Drawing.Size(279, 51);
            labelProductName.TabIndex = 3;
            labelProductName.Text = "Product Name";
            labelVersion.AutoSize = true;
            labelVersion.Font = new System.Drawing.Font("Segoe UI", 10F);
            labelVersion.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            labelVersion.Location = new System.Drawing.Point(175, 159);
            labelVersion.Name = "labelVersion";
            labelVersion.Size = new System.Drawing.Size(104, 37);
            labelVersion.TabIndex = 4;
            labelVersion.Text = "Version";
            labelCopyright.AutoSize = true;
            labelCopyright.Font = new System.Drawing.Font("Segoe UI", 9F);
            labelCopyright.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            labelCopyright.Location = new System.Drawing.Point(175, 199);
            labelCopyright.Name = "labelCopyright";
            labelCopyright.Size = new System.Drawing.Size(119, 32);
            labelCopyright.TabIndex = 5;
            labelCopyright.Text = "Copyright";
            labelCompanyName.AutoSize = true;
            labelCompanyName.Font = new System.Drawing.Font("Segoe UI", 9F);
            labelCompanyName.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            labelCompanyName.Location = new System.Drawing.Point(175, 234);
            labelCompanyName.Name = "labelCompanyName";
            labelCompanyName.Size = new System.Drawing.Size(187, 32);
            labelCompanyName.TabIndex = 6;
            labelCompanyName.Text = "Company Name";
            textBoxDescription.BackColor = System.Drawing.Color.White;
            textBoxDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxDescription.Font = new System.Drawing.Font("Segoe UI", 9F);
            textBoxDescription.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            textBoxDescription.Location = new System.Drawing.Point(30, 286);
            textBoxDescription.Multiline = true;
            textBoxDescription.Name = "textBoxDescription";
            textBoxDescription.ReadOnly = true;
            textBoxDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxDescription.Size = new System.Drawing.Size(740, 430);
            textBoxDescription.TabIndex = 7;
            textBoxDescription.Text = "Description";
            okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            okButton.BackColor = System.Drawing.Color.FromArgb(11, 61, 32);
            okButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            okButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(11, 61, 32);
            okButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            okButton.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            okButton.ForeColor = System.Drawing.Color.White;
            okButton.Location = new System.Drawing.Point(620, 741);
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(150, 50);
            okButton.TabIndex = 0;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = false;
            AcceptButton = okButton;
            AutoScaleDimensions = new System.Drawing.SizeF(13F, 32F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            ClientSize = new System.Drawing.Size(800, 821);
            Controls.Add(okButton);
            Controls.Add(textBoxDescription);
            Controls.Add(labelCompanyName);
            Controls.Add(labelCopyright);
            Controls.Add(labelVersion);
            Controls.Add(labelProductName);
            Controls.Add(_logoPictureBox);
            Controls.Add(_panelTop);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "About";
            TopMost = true;
            _panelTop.ResumeLayout(false);
            _panelTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_logoPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel _panelTop;
        private UI.FormGlyph _glyph;
        private System.Windows.Forms.Label _lblHeader;
        private System.Windows.Forms.PictureBox _logoPictureBox;
        private System.Windows.Forms.Label labelProductName;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Label labelCopyright;
        private System.Windows.Forms.Label labelCompanyName;
        private System.Windows.Forms.TextBox textBoxDescription;
        private System.Windows.Forms.Button okButton;
    }
}
