namespace ElraVel {
    partial class SetupForm {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel _panelTop;
        private UI.FormGlyph _glyph;
        private System.Windows.Forms.Label _lblTitle;

        private System.Windows.Forms.Panel _cardServer;
        private System.Windows.Forms.Label _lblServerHeader;
        private System.Windows.Forms.Label _lblServerInfo;
        private System.Windows.Forms.Label _lblApiUrl;
        private System.Windows.Forms.TextBox _txtApiUrl;
        private System.Windows.Forms.Label _lblApiSecret;
        private System.Windows.Forms.TextBox _txtApiSecret;
        private System.Windows.Forms.Button _btnTestConnection;
        private System.Windows.Forms.Button _btnDeployServer;

        private System.Windows.Forms.Panel _cardHost;
        private System.Windows.Forms.Label _lblHostHeader;
        private System.Windows.Forms.Label _lblHostName;
        private System.Windows.Forms.TextBox _txtHostName;
        private System.Windows.Forms.Label _lblHostDesc;
        private System.Windows.Forms.TextBox _txtHostDesc;

        private System.Windows.Forms.Panel _cardRelay;
        private System.Windows.Forms.Label _lblRelayHeader;
        private System.Windows.Forms.Label _lblRelayInfo;
        private System.Windows.Forms.Label _lblRelayHost;
        private System.Windows.Forms.TextBox _txtRelayHost;
        private System.Windows.Forms.Label _lblRelayPort;
        private System.Windows.Forms.TextBox _txtRelayPort;

        private System.Windows.Forms.Label _lblStatus;
        private System.Windows.Forms.Button _btnSave;
        private System.Windows.Forms.Button _btnCancel;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(SetupForm));

            this._panelTop = new System.Windows.Forms.Panel();
            this._glyph = new ElraVel.UI.FormGlyph();
            this._lblTitle = new System.Windows.Forms.Label();

            this._cardServer = new System.Windows.Forms.Panel();
            this._lblServerHeader = new System.Windows.Forms.Label();
            this._lblServerInfo = new System.Windows.Forms.Label();
            this._lblApiUrl = new System.Windows.Forms.Label();
            this._txtApiUrl = new System.Windows.Forms.TextBox();
            this._lblApiSecret = new System.Windows.Forms.Label();
            this._txtApiSecret = new System.Windows.Forms.TextBox();
            this._btnTestConnection = new System.Windows.Forms.Button();
            this._btnDeployServer = new System.Windows.Forms.Button();

            this._cardHost = new System.Windows.Forms.Panel();
            this._lblHostHeader = new System.Windows.Forms.Label();
            this._lblHostName = new System.Windows.Forms.Label();
            this._txtHostName = new System.Windows.Forms.TextBox();
            this._lblHostDesc = new System.Windows.Forms.Label();
            this._txtHostDesc = new System.Windows.Forms.TextBox();

            this._cardRelay = new System.Windows.Forms.Panel();
            this._lblRelayHeader = new System.Windows.Forms.Label();
            this._lblRelayInfo = new System.Windows.Forms.Label();
            this._lblRelayHost = new System.Windows.Forms.Label();
            this._txtRelayHost = new System.Windows.Forms.TextBox();
            this._lblRelayPort = new System.Windows.Forms.Label();
            this._txtRelayPort = new System.Windows.Forms.TextBox();

            this._lblStatus = new System.Windows.Forms.Label();
            this._btnSave = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();

            this._panelTop.SuspendLayout();
            this._cardServer.SuspendLayout();
            this._cardRelay.SuspendLayout();
            this._cardHost.SuspendLayout();
            this.SuspendLayout();

            // --- top bar ---
            this._panelTop.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            this._panelTop.Controls.Add(this._glyph);
            this._panelTop.Controls.Add(this._lblTitle);
            this._panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this._panelTop.Location = new System.Drawing.Point(0, 0);
            this._panelTop.Margin = new System.Windows.Forms.Padding(6);
            this._panelTop.Name = "_panelTop";
            this._panelTop.Size = new System.Drawing.Size(880, 89);
            this._panelTop.TabIndex = 100;

            this._glyph.Glyph = "Settings";
            this._glyph.Location = new System.Drawing.Point(28, 11);
            this._glyph.Name = "_glyph";
            this._glyph.Size = new System.Drawing.Size(60, 66);
            this._glyph.TabIndex = 113;
            this._glyph.TabStop = false;

            this._lblTitle.AutoSize = true;
            this._lblTitle.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            this._lblTitle.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._lblTitle.Location = new System.Drawing.Point(102, 22);
            this._lblTitle.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(340, 51);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "Connection Setup";

            // --- central server card ---
            this._cardServer.BackColor = System.Drawing.Color.White;
            this._cardServer.Location = new System.Drawing.Point(30, 104);
            this._cardServer.Name = "_cardServer";
            this._cardServer.Size = new System.Drawing.Size(820, 276);
            this._cardServer.TabIndex = 0;
            this._cardServer.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._cardServer.Controls.Add(this._lblServerHeader);
            this._cardServer.Controls.Add(this._lblServerInfo);
            this._cardServer.Controls.Add(this._lblApiUrl);
            this._cardServer.Controls.Add(this._txtApiUrl);
            this._cardServer.Controls.Add(this._lblApiSecret);
            this._cardServer.Controls.Add(this._txtApiSecret);
            this._cardServer.Controls.Add(this._btnTestConnection);
            this._cardServer.Controls.Add(this._btnDeployServer);

            this._lblServerHeader.AutoSize = true;
            this._lblServerHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this._lblServerHeader.Location = new System.Drawing.Point(24, 14);
            this._lblServerHeader.Name = "_lblServerHeader";
            this._lblServerHeader.Size = new System.Drawing.Size(283, 37);
            this._lblServerHeader.TabIndex = 101;
            this._lblServerHeader.Text = "Central Server";

            this._lblServerInfo.AutoSize = true;
            this._lblServerInfo.Font = new System.Drawing.Font("Segoe UI", 8F);
            this._lblServerInfo.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            this._lblServerInfo.Location = new System.Drawing.Point(26, 52);
            this._lblServerInfo.Name = "_lblServerInfo";
            this._lblServerInfo.Size = new System.Drawing.Size(700, 30);
            this._lblServerInfo.TabIndex = 102;
            this._lblServerInfo.Text = "The server's web address, e.g. http://192.168.1.10/elravel";

            this._lblApiUrl.AutoSize = true;
            this._lblApiUrl.Location = new System.Drawing.Point(44, 98);
            this._lblApiUrl.Name = "_lblApiUrl";
            this._lblApiUrl.Size = new System.Drawing.Size(150, 32);
            this._lblApiUrl.TabIndex = 103;
            this._lblApiUrl.Text = "Server URL:";

            this._txtApiUrl.Location = new System.Drawing.Point(303, 92);
            this._txtApiUrl.Margin = new System.Windows.Forms.Padding(6);
            this._txtApiUrl.Name = "_txtApiUrl";
            this._txtApiUrl.Size = new System.Drawing.Size(461, 39);
            this._txtApiUrl.TabIndex = 0;

            this._lblApiSecret.AutoSize = true;
            this._lblApiSecret.Location = new System.Drawing.Point(44, 152);
            this._lblApiSecret.Name = "_lblApiSecret";
            this._lblApiSecret.Size = new System.Drawing.Size(150, 32);
            this._lblApiSecret.TabIndex = 104;
            this._lblApiSecret.Text = "API Secret:";

            this._txtApiSecret.Location = new System.Drawing.Point(303, 146);
            this._txtApiSecret.Margin = new System.Windows.Forms.Padding(6);
            this._txtApiSecret.Name = "_txtApiSecret";
            this._txtApiSecret.Size = new System.Drawing.Size(461, 39);
            this._txtApiSecret.TabIndex = 1;
            this._txtApiSecret.UseSystemPasswordChar = true;

            this._btnTestConnection.BackColor = System.Drawing.Color.White;
            this._btnTestConnection.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(205, 222, 212);
            this._btnTestConnection.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnTestConnection.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._btnTestConnection.Location = new System.Drawing.Point(303, 202);
            this._btnTestConnection.Margin = new System.Windows.Forms.Padding(6);
            this._btnTestConnection.Name = "_btnTestConnection";
            this._btnTestConnection.Size = new System.Drawing.Size(220, 58);
            this._btnTestConnection.TabIndex = 2;
            this._btnTestConnection.Text = "Test Connection";
            this._btnTestConnection.UseVisualStyleBackColor = false;
            this._btnTestConnection.Click += new System.EventHandler(this.BtnTestConnection_Click);

            this._btnDeployServer.BackColor = System.Drawing.Color.White;
            this._btnDeployServer.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(205, 222, 212);
            this._btnDeployServer.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnDeployServer.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._btnDeployServer.Location = new System.Drawing.Point(543, 202);
            this._btnDeployServer.Margin = new System.Windows.Forms.Padding(6);
            this._btnDeployServer.Name = "_btnDeployServer";
            this._btnDeployServer.Size = new System.Drawing.Size(221, 58);
            this._btnDeployServer.TabIndex = 3;
            this._btnDeployServer.Text = "Deploy Server...";
            this._btnDeployServer.UseVisualStyleBackColor = false;
            this._btnDeployServer.Click += new System.EventHandler(this.BtnDeployServer_Click);

            // --- relay card ---
            this._cardRelay.BackColor = System.Drawing.Color.White;
            this._cardRelay.Location = new System.Drawing.Point(30, 392);
            this._cardRelay.Name = "_cardRelay";
            this._cardRelay.Size = new System.Drawing.Size(820, 176);
            this._cardRelay.TabIndex = 4;
            this._cardRelay.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._cardRelay.Controls.Add(this._lblRelayHeader);
            this._cardRelay.Controls.Add(this._lblRelayInfo);
            this._cardRelay.Controls.Add(this._lblRelayHost);
            this._cardRelay.Controls.Add(this._txtRelayHost);
            this._cardRelay.Controls.Add(this._lblRelayPort);
            this._cardRelay.Controls.Add(this._txtRelayPort);

            this._lblRelayHeader.AutoSize = true;
            this._lblRelayHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this._lblRelayHeader.Location = new System.Drawing.Point(24, 14);
            this._lblRelayHeader.Name = "_lblRelayHeader";
            this._lblRelayHeader.Size = new System.Drawing.Size(283, 37);
            this._lblRelayHeader.TabIndex = 109;
            this._lblRelayHeader.Text = "Relay (optional)";

            this._lblRelayInfo.Font = new System.Drawing.Font("Segoe UI", 8F);
            this._lblRelayInfo.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            this._lblRelayInfo.Location = new System.Drawing.Point(26, 52);
            this._lblRelayInfo.Name = "_lblRelayInfo";
            this._lblRelayInfo.Size = new System.Drawing.Size(760, 62);
            this._lblRelayInfo.TabIndex = 110;
            this._lblRelayInfo.Text = "Lets this machine be reached from another network without port forwarding. Leave blank for local-network sessions only.";

            this._lblRelayHost.AutoSize = true;
            this._lblRelayHost.Location = new System.Drawing.Point(44, 126);
            this._lblRelayHost.Name = "_lblRelayHost";
            this._lblRelayHost.Size = new System.Drawing.Size(150, 32);
            this._lblRelayHost.TabIndex = 111;
            this._lblRelayHost.Text = "Relay Host:";

            this._txtRelayHost.Location = new System.Drawing.Point(303, 120);
            this._txtRelayHost.Margin = new System.Windows.Forms.Padding(6);
            this._txtRelayHost.Name = "_txtRelayHost";
            new System.Windows.Forms.ToolTip().SetToolTip(this._txtRelayHost, "relay.example.com");
            this._txtRelayHost.Size = new System.Drawing.Size(320, 39);
            this._txtRelayHost.TabIndex = 4;

            this._lblRelayPort.AutoSize = true;
            this._lblRelayPort.Location = new System.Drawing.Point(638, 126);
            this._lblRelayPort.Name = "_lblRelayPort";
            this._lblRelayPort.Size = new System.Drawing.Size(70, 32);
            this._lblRelayPort.TabIndex = 112;
            this._lblRelayPort.Text = "Port:";

            this._txtRelayPort.Location = new System.Drawing.Point(710, 120);
            this._txtRelayPort.Margin = new System.Windows.Forms.Padding(6);
            this._txtRelayPort.Name = "_txtRelayPort";
            this._txtRelayPort.Size = new System.Drawing.Size(54, 39);
            this._txtRelayPort.TabIndex = 5;

            // --- host card ---
            this._cardHost.BackColor = System.Drawing.Color.White;
            this._cardHost.Location = new System.Drawing.Point(30, 580);
            this._cardHost.Name = "_cardHost";
            this._cardHost.Size = new System.Drawing.Size(820, 170);
            this._cardHost.TabIndex = 6;
            this._cardHost.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._cardHost.Controls.Add(this._lblHostHeader);
            this._cardHost.Controls.Add(this._lblHostName);
            this._cardHost.Controls.Add(this._txtHostName);
            this._cardHost.Controls.Add(this._lblHostDesc);
            this._cardHost.Controls.Add(this._txtHostDesc);

            this._lblHostHeader.AutoSize = true;
            this._lblHostHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this._lblHostHeader.Location = new System.Drawing.Point(24, 14);
            this._lblHostHeader.Name = "_lblHostHeader";
            this._lblHostHeader.Size = new System.Drawing.Size(246, 37);
            this._lblHostHeader.TabIndex = 105;
            this._lblHostHeader.Text = "This Host Identity";

            this._lblHostName.AutoSize = true;
            this._lblHostName.Location = new System.Drawing.Point(44, 66);
            this._lblHostName.Name = "_lblHostName";
            this._lblHostName.Size = new System.Drawing.Size(182, 32);
            this._lblHostName.TabIndex = 106;
            this._lblHostName.Text = "Machine Name:";

            this._txtHostName.Location = new System.Drawing.Point(303, 60);
            this._txtHostName.Margin = new System.Windows.Forms.Padding(6);
            this._txtHostName.Name = "_txtHostName";
            this._txtHostName.ReadOnly = true;
            this._txtHostName.Size = new System.Drawing.Size(461, 39);
            this._txtHostName.TabIndex = 6;

            this._lblHostDesc.AutoSize = true;
            this._lblHostDesc.Location = new System.Drawing.Point(44, 120);
            this._lblHostDesc.Name = "_lblHostDesc";
            this._lblHostDesc.Size = new System.Drawing.Size(140, 32);
            this._lblHostDesc.TabIndex = 107;
            this._lblHostDesc.Text = "Description:";

            this._txtHostDesc.Location = new System.Drawing.Point(303, 114);
            this._txtHostDesc.Margin = new System.Windows.Forms.Padding(6);
            this._txtHostDesc.Name = "_txtHostDesc";
            this._txtHostDesc.Size = new System.Drawing.Size(461, 39);
            this._txtHostDesc.TabIndex = 7;

            // --- status + footer buttons ---
            this._lblStatus.AutoSize = true;
            this._lblStatus.Location = new System.Drawing.Point(40, 760);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(400, 32);
            this._lblStatus.TabIndex = 108;
            this._lblStatus.Text = "";

            this._btnSave.BackColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._btnSave.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnSave.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._btnSave.ForeColor = System.Drawing.Color.White;
            this._btnSave.Location = new System.Drawing.Point(590, 800);
            this._btnSave.Margin = new System.Windows.Forms.Padding(6);
            this._btnSave.Name = "_btnSave";
            this._btnSave.Size = new System.Drawing.Size(260, 75);
            this._btnSave.TabIndex = 8;
            this._btnSave.Text = "Save Configuration";
            this._btnSave.UseVisualStyleBackColor = false;
            this._btnSave.Click += new System.EventHandler(this.BtnSave_Click);

            this._btnCancel.BackColor = System.Drawing.Color.White;
            this._btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(205, 222, 212);
            this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCancel.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._btnCancel.Location = new System.Drawing.Point(30, 800);
            this._btnCancel.Margin = new System.Windows.Forms.Padding(6);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(186, 75);
            this._btnCancel.TabIndex = 9;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = false;
            this._btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);

            // --- form ---
            this.AutoScaleDimensions = new System.Drawing.SizeF(13F, 32F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            this.ClientSize = new System.Drawing.Size(880, 900);
            this.Controls.Add(this._panelTop);
            this.Controls.Add(this._cardServer);
            this.Controls.Add(this._cardRelay);
            this.Controls.Add(this._cardHost);
            this.Controls.Add(this._lblStatus);
            this.Controls.Add(this._btnSave);
            this.Controls.Add(this._btnCancel);
            this.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(6);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Initial Setup";
            this.Load += new System.EventHandler(this.SetupForm_Load);

            this._panelTop.ResumeLayout(false);
            this._panelTop.PerformLayout();
            this._cardServer.ResumeLayout(false);
            this._cardServer.PerformLayout();
            this._cardRelay.ResumeLayout(false);
            this._cardRelay.PerformLayout();
            this._cardHost.ResumeLayout(false);
            this._cardHost.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
