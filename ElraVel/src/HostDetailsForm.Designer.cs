using ElraVel.UI;
namespace ElraVel
{
    partial class HostDetailsForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HostDetailsForm));
            _lblHostname = new System.Windows.Forms.Label();
            _txtHostname = new System.Windows.Forms.TextBox();
            _lblFriendlyName = new System.Windows.Forms.Label();
            _txtFriendlyName = new System.Windows.Forms.TextBox();
            _lblUser = new System.Windows.Forms.Label();
            _txtUser = new System.Windows.Forms.TextBox();
            _lblOS = new System.Windows.Forms.Label();
            _txtOS = new System.Windows.Forms.TextBox();
            _lblCPU = new System.Windows.Forms.Label();
            _txtCPU = new System.Windows.Forms.TextBox();
            _lblRAM = new System.Windows.Forms.Label();
            _txtRAM = new System.Windows.Forms.TextBox();
            _lblDisk = new System.Windows.Forms.Label();
            _txtDisk = new System.Windows.Forms.TextBox();
            _lblIP = new System.Windows.Forms.Label();
            _txtIP = new System.Windows.Forms.TextBox();
            _lblMac = new System.Windows.Forms.Label();
            _txtMac = new System.Windows.Forms.TextBox();
            _lblLastSeen = new System.Windows.Forms.Label();
            _txtLastSeen = new System.Windows.Forms.TextBox();
            _lblAgent = new System.Windows.Forms.Label();
            _txtAgent = new System.Windows.Forms.TextBox();
            _lblStatus = new System.Windows.Forms.Label();
            _txtStatus = new System.Windows.Forms.TextBox();
            _gridSoftware = new System.Windows.Forms.DataGridView();
            _colNo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colPublisher = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colVersion = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colInstalled = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colFirstSeen = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colLastSeen = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            _statusStrip = new System.Windows.Forms.StatusStrip();
            _statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            _panelTop = new System.Windows.Forms.Panel();
            _lblTitle = new System.Windows.Forms.Label();
            _glyph = new ElraVel.UI.FormGlyph();
            ((System.ComponentModel.ISupportInitialize)_gridSoftware).BeginInit();
            _statusStrip.SuspendLayout();
            _panelTop.SuspendLayout();
            SuspendLayout();
            // 
            // _lblHostname
            // 
            _lblHostname.AutoSize = true;
            _lblHostname.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblHostname.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblHostname.Location = new System.Drawing.Point(39, 109);
            _lblHostname.Name = "_lblHostname";
            _lblHostname.Size = new System.Drawing.Size(137, 32);
            _lblHostname.TabIndex = 4;
            _lblHostname.Text = "Hostname:";
            // 
            // _txtHostname
            // 
            _txtHostname.BackColor = System.Drawing.Color.White;
            _txtHostname.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtHostname.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtHostname.Location = new System.Drawing.Point(216, 106);
            _txtHostname.Name = "_txtHostname";
            _txtHostname.ReadOnly = true;
            _txtHostname.Size = new System.Drawing.Size(370, 39);
            _txtHostname.TabIndex = 5;
            // 
            // _lblFriendlyName
            // 
            _lblFriendlyName.AutoSize = true;
            _lblFriendlyName.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblFriendlyName.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblFriendlyName.Location = new System.Drawing.Point(630, 109);
            _lblFriendlyName.Name = "_lblFriendlyName";
            _lblFriendlyName.Size = new System.Drawing.Size(187, 32);
            _lblFriendlyName.TabIndex = 6;
            _lblFriendlyName.Text = "Friendly Name:";
            // 
            // _txtFriendlyName
            // 
            _txtFriendlyName.BackColor = System.Drawing.Color.White;
            _txtFriendlyName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtFriendlyName.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtFriendlyName.Location = new System.Drawing.Point(829, 106);
            _txtFriendlyName.Name = "_txtFriendlyName";
            _txtFriendlyName.ReadOnly = true;
            _txtFriendlyName.Size = new System.Drawing.Size(370, 39);
            _txtFriendlyName.TabIndex = 7;
            // 
            // _lblUser
            // 
            _lblUser.AutoSize = true;
            _lblUser.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblUser.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblUser.Location = new System.Drawing.Point(39, 159);
            _lblUser.Name = "_lblUser";
            _lblUser.Size = new System.Drawing.Size(73, 32);
            _lblUser.TabIndex = 8;
            _lblUser.Text = "User:";
            // 
            // _txtUser
            // 
            _txtUser.BackColor = System.Drawing.Color.White;
            _txtUser.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtUser.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtUser.Location = new System.Drawing.Point(216, 156);
            _txtUser.Name = "_txtUser";
            _txtUser.ReadOnly = true;
            _txtUser.Size = new System.Drawing.Size(370, 39);
            _txtUser.TabIndex = 9;
            // 
            // _lblOS
            // 
            _lblOS.AutoSize = true;
            _lblOS.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblOS.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblOS.Location = new System.Drawing.Point(39, 259);
            _lblOS.Name = "_lblOS";
            _lblOS.Size = new System.Drawing.Size(52, 32);
            _lblOS.TabIndex = 10;
            _lblOS.Text = "OS:";
            // 
            // _txtOS
            // 
            _txtOS.BackColor = System.Drawing.Color.White;
            _txtOS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtOS.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtOS.Location = new System.Drawing.Point(216, 256);
            _txtOS.Name = "_txtOS";
            _txtOS.ReadOnly = true;
            _txtOS.Size = new System.Drawing.Size(983, 39);
            _txtOS.TabIndex = 11;
            // 
            // _lblCPU
            // 
            _lblCPU.AutoSize = true;
            _lblCPU.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblCPU.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblCPU.Location = new System.Drawing.Point(39, 209);
            _lblCPU.Name = "_lblCPU";
            _lblCPU.Size = new System.Drawing.Size(68, 32);
            _lblCPU.TabIndex = 12;
            _lblCPU.Text = "CPU:";
            // 
            // _txtCPU
            // 
            _txtCPU.BackColor = System.Drawing.Color.White;
            _txtCPU.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtCPU.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtCPU.Location = new System.Drawing.Point(216, 206);
            _txtCPU.Name = "_txtCPU";
            _txtCPU.ReadOnly = true;
            _txtCPU.Size = new System.Drawing.Size(983, 39);
            _txtCPU.TabIndex = 13;
            // 
            // _lblRAM
            // 
            _lblRAM.AutoSize = true;
            _lblRAM.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblRAM.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblRAM.Location = new System.Drawing.Point(1258, 209);
            _lblRAM.Name = "_lblRAM";
            _lblRAM.Size = new System.Drawing.Size(77, 32);
            _lblRAM.TabIndex = 14;
            _lblRAM.Text = "RAM:";
            // 
            // _txtRAM
            // 
            _txtRAM.BackColor = System.Drawing.Color.White;
            _txtRAM.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtRAM.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtRAM.Location = new System.Drawing.Point(1394, 206);
            _txtRAM.Name = "_txtRAM";
            _txtRAM.ReadOnly = true;
            _txtRAM.Size = new System.Drawing.Size(277, 39);
            _txtRAM.TabIndex = 15;
            // 
            // _lblDisk
            // 
            _lblDisk.AutoSize = true;
            _lblDisk.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblDisk.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblDisk.Location = new System.Drawing.Point(1258, 259);
            _lblDisk.Name = "_lblDisk";
            _lblDisk.Size = new System.Drawing.Size(71, 32);
            _lblDisk.TabIndex = 16;
            _lblDisk.Text = "Disk:";
            // 
            // _txtDisk
            // 
            _txtDisk.BackColor = System.Drawing.Color.White;
            _txtDisk.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtDisk.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtDisk.Location = new System.Drawing.Point(1394, 256);
            _txtDisk.Name = "_txtDisk";
            _txtDisk.ReadOnly = true;
            _txtDisk.Size = new System.Drawing.Size(277, 39);
            _txtDisk.TabIndex = 17;
            // 
            // _lblIP
            // 
            _lblIP.AutoSize = true;
            _lblIP.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblIP.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblIP.Location = new System.Drawing.Point(39, 309);
            _lblIP.Name = "_lblIP";
            _lblIP.Size = new System.Drawing.Size(143, 32);
            _lblIP.TabIndex = 18;
            _lblIP.Text = "IP Address:";
            // 
            // _txtIP
            // 
            _txtIP.BackColor = System.Drawing.Color.White;
            _txtIP.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtIP.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtIP.Location = new System.Drawing.Point(216, 305);
            _txtIP.Name = "_txtIP";
            _txtIP.ReadOnly = true;
            _txtIP.Size = new System.Drawing.Size(370, 39);
            _txtIP.TabIndex = 19;
            // 
            // _lblMac
            // 
            _lblMac.AutoSize = true;
            _lblMac.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblMac.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblMac.Location = new System.Drawing.Point(643, 316);
            _lblMac.Name = "_lblMac";
            _lblMac.Size = new System.Drawing.Size(175, 32);
            _lblMac.TabIndex = 20;
            _lblMac.Text = "MAC Address:";
            // 
            // _txtMac
            // 
            _txtMac.BackColor = System.Drawing.Color.White;
            _txtMac.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtMac.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtMac.Location = new System.Drawing.Point(829, 307);
            _txtMac.Name = "_txtMac";
            _txtMac.ReadOnly = true;
            _txtMac.Size = new System.Drawing.Size(370, 39);
            _txtMac.TabIndex = 21;
            // 
            // _lblLastSeen
            // 
            _lblLastSeen.AutoSize = true;
            _lblLastSeen.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblLastSeen.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblLastSeen.Location = new System.Drawing.Point(1258, 159);
            _lblLastSeen.Name = "_lblLastSeen";
            _lblLastSeen.Size = new System.Drawing.Size(127, 32);
            _lblLastSeen.TabIndex = 22;
            _lblLastSeen.Text = "Last Seen:";
            // 
            // _txtLastSeen
            // 
            _txtLastSeen.BackColor = System.Drawing.Color.White;
            _txtLastSeen.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtLastSeen.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtLastSeen.Location = new System.Drawing.Point(1394, 156);
            _txtLastSeen.Name = "_txtLastSeen";
            _txtLastSeen.ReadOnly = true;
            _txtLastSeen.Size = new System.Drawing.Size(277, 39);
            _txtLastSeen.TabIndex = 23;
            // 
            // _lblAgent
            // 
            _lblAgent.AutoSize = true;
            _lblAgent.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblAgent.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblAgent.Location = new System.Drawing.Point(643, 159);
            _lblAgent.Name = "_lblAgent";
            _lblAgent.Size = new System.Drawing.Size(135, 32);
            _lblAgent.TabIndex = 24;
            _lblAgent.Text = "Agent Ver:";
            // 
            // _txtAgent
            // 
            _txtAgent.BackColor = System.Drawing.Color.White;
            _txtAgent.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtAgent.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtAgent.Location = new System.Drawing.Point(829, 156);
            _txtAgent.Name = "_txtAgent";
            _txtAgent.ReadOnly = true;
            _txtAgent.Size = new System.Drawing.Size(370, 39);
            _txtAgent.TabIndex = 25;
            // 
            // _lblStatus
            // 
            _lblStatus.AutoSize = true;
            _lblStatus.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _lblStatus.Location = new System.Drawing.Point(1258, 109);
            _lblStatus.Name = "_lblStatus";
            _lblStatus.Size = new System.Drawing.Size(90, 32);
            _lblStatus.TabIndex = 26;
            _lblStatus.Text = "Status:";
            // 
            // _txtStatus
            // 
            _txtStatus.BackColor = System.Drawing.Color.White;
            _txtStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _txtStatus.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _txtStatus.Location = new System.Drawing.Point(1394, 106);
            _txtStatus.Name = "_txtStatus";
            _txtStatus.ReadOnly = true;
            _txtStatus.Size = new System.Drawing.Size(277, 39);
            _txtStatus.TabIndex = 27;
            // 
            // _gridSoftware
            // 
            _gridSoftware.AllowUserToAddRows = false;
            _gridSoftware.AllowUserToDeleteRows = false;
            _gridSoftware.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.White;
            _gridSoftware.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            _gridSoftware.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _gridSoftware.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells;
            _gridSoftware.BackgroundColor = System.Drawing.Color.White;
            _gridSoftware.BorderStyle = System.Windows.Forms.BorderStyle.None;
            _gridSoftware.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            _gridSoftware.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Segoe UI", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            dataGridViewCellStyle2.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            _gridSoftware.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            _gridSoftware.ColumnHeadersHeight = 40;
            _gridSoftware.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { _colNo, _colName, _colPublisher, _colVersion, _colInstalled, _colSize, _colFirstSeen, _colLastSeen, _colStatus });
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.Color.White;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Segoe UI", 7.875F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            dataGridViewCellStyle3.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.FromArgb(226, 238, 231);
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            _gridSoftware.DefaultCellStyle = dataGridViewCellStyle3;
            _gridSoftware.EnableHeadersVisualStyles = false;
            _gridSoftware.GridColor = System.Drawing.Color.FromArgb(205, 222, 212);
            _gridSoftware.Location = new System.Drawing.Point(37, 388);
            _gridSoftware.Name = "_gridSoftware";
            _gridSoftware.ReadOnly = true;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Segoe UI", 9F);
            dataGridViewCellStyle4.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.Color.FromArgb(226, 238, 231);
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            _gridSoftware.RowHeadersDefaultCellStyle = dataGridViewCellStyle4;
            _gridSoftware.RowHeadersVisible = false;
            _gridSoftware.RowHeadersWidth = 82;
            _gridSoftware.RowTemplate.Height = 35;
            _gridSoftware.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            _gridSoftware.Size = new System.Drawing.Size(1634, 686);
            _gridSoftware.TabIndex = 1;
            // 
            // _colNo
            // 
            _colNo.HeaderText = "No.";
            _colNo.MinimumWidth = 10;
            _colNo.Name = "_colNo";
            _colNo.ReadOnly = true;
            _colNo.Width = 94;
            // 
            // _colName
            // 
            _colName.HeaderText = "Name";
            _colName.MinimumWidth = 10;
            _colName.Name = "_colName";
            _colName.ReadOnly = true;
            _colName.Width = 116;
            // 
            // _colPublisher
            // 
            _colPublisher.HeaderText = "Publisher";
            _colPublisher.MinimumWidth = 10;
            _colPublisher.Name = "_colPublisher";
            _colPublisher.ReadOnly = true;
            _colPublisher.Width = 150;
            // 
            // _colVersion
            // 
            _colVersion.HeaderText = "Version";
            _colVersion.MinimumWidth = 10;
            _colVersion.Name = "_colVersion";
            _colVersion.ReadOnly = true;
            _colVersion.Width = 131;
            // 
            // _colInstalled
            // 
            _colInstalled.HeaderText = "Installed";
            _colInstalled.MinimumWidth = 10;
            _colInstalled.Name = "_colInstalled";
            _colInstalled.ReadOnly = true;
            _colInstalled.Width = 142;
            // 
            // _colSize
            // 
            _colSize.HeaderText = "Size (MB)";
            _colSize.MinimumWidth = 10;
            _colSize.Name = "_colSize";
            _colSize.ReadOnly = true;
            _colSize.Width = 152;
            // 
            // _colFirstSeen
            // 
            _colFirstSeen.HeaderText = "First Seen";
            _colFirstSeen.MinimumWidth = 10;
            _colFirstSeen.Name = "_colFirstSeen";
            _colFirstSeen.ReadOnly = true;
            _colFirstSeen.Width = 153;
            // 
            // _colLastSeen
            // 
            _colLastSeen.HeaderText = "Last Seen";
            _colLastSeen.MinimumWidth = 10;
            _colLastSeen.Name = "_colLastSeen";
            _colLastSeen.ReadOnly = true;
            _colLastSeen.Width = 150;
            // 
            // _colStatus
            // 
            _colStatus.HeaderText = "Status";
            _colStatus.MinimumWidth = 10;
            _colStatus.Name = "_colStatus";
            _colStatus.ReadOnly = true;
            _colStatus.Width = 118;
            // 
            // _statusStrip
            // 
            _statusStrip.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            _statusStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            _statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _statusLabel });
            _statusStrip.Location = new System.Drawing.Point(0, 1105);
            _statusStrip.Name = "_statusStrip";
            _statusStrip.Padding = new System.Windows.Forms.Padding(2, 0, 26, 0);
            _statusStrip.Size = new System.Drawing.Size(1720, 42);
            _statusStrip.TabIndex = 2;
            _statusStrip.Text = "statusStrip1";
            // 
            // _statusLabel
            // 
            _statusLabel.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new System.Drawing.Size(214, 32);
            _statusLabel.Text = "Loading Software...";
            // 
            // _panelTop
            // 
            _panelTop.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            _panelTop.Controls.Add(_glyph);
            _panelTop.Controls.Add(_lblTitle);
            _panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            _panelTop.Location = new System.Drawing.Point(0, 0);
            _panelTop.Name = "_panelTop";
            _panelTop.Padding = new System.Windows.Forms.Padding(19, 0, 19, 0);
            _panelTop.Size = new System.Drawing.Size(1720, 73);
            _panelTop.TabIndex = 28;
            // 
            // _lblTitle
            // 
            _lblTitle.AutoSize = true;
            _lblTitle.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            _lblTitle.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            _lblTitle.Location = new System.Drawing.Point(91, 14);
            _lblTitle.Name = "_lblTitle";
            _lblTitle.Size = new System.Drawing.Size(280, 45);
            _lblTitle.TabIndex = 1;
            _lblTitle.Text = "Host Information";
            // 
            // _glyph
            // 
            _glyph.Glyph = "Monitor";
            _glyph.Location = new System.Drawing.Point(19, 6);
            _glyph.Name = "_glyph";
            _glyph.Size = new System.Drawing.Size(60, 60);
            _glyph.TabIndex = 2;
            _glyph.TabStop = false;
            // 
            // HostDetailsForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(13F, 32F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            ClientSize = new System.Drawing.Size(1720, 1147);
            Controls.Add(_panelTop);
            Controls.Add(_gridSoftware);
            Controls.Add(_statusStrip);
            Controls.Add(_lblHostname);
            Controls.Add(_txtHostname);
            Controls.Add(_lblFriendlyName);
            Controls.Add(_txtFriendlyName);
            Controls.Add(_lblUser);
            Controls.Add(_txtUser);
            Controls.Add(_lblOS);
            Controls.Add(_txtOS);
            Controls.Add(_lblCPU);
            Controls.Add(_txtCPU);
            Controls.Add(_lblRAM);
            Controls.Add(_txtRAM);
            Controls.Add(_lblDisk);
            Controls.Add(_txtDisk);
            Controls.Add(_lblIP);
            Controls.Add(_txtIP);
            Controls.Add(_lblMac);
            Controls.Add(_txtMac);
            Controls.Add(_lblLastSeen);
            Controls.Add(_txtLastSeen);
            Controls.Add(_lblAgent);
            Controls.Add(_txtAgent);
            Controls.Add(_lblStatus);
            Controls.Add(_txtStatus);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "HostDetailsForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Host Details";
            ((System.ComponentModel.ISupportInitialize)_gridSoftware).EndInit();
            _statusStrip.ResumeLayout(false);
            _statusStrip.PerformLayout();
            _panelTop.ResumeLayout(false);
            _panelTop.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label _lblHostname;
        private System.Windows.Forms.TextBox _txtHostname;
        private System.Windows.Forms.Label _lblFriendlyName;
        private System.Windows.Forms.TextBox _txtFriendlyName;
        private System.Windows.Forms.Label _lblUser;
        private System.Windows.Forms.TextBox _txtUser;
        private System.Windows.Forms.Label _lblOS;
        private System.Windows.Forms.TextBox _txtOS;
        private System.Windows.Forms.Label _lblCPU;
        private System.Windows.Forms.TextBox _txtCPU;
        private System.Windows.Forms.Label _lblRAM;
        private System.Windows.Forms.TextBox _txtRAM;
        private System.Windows.Forms.Label _lblDisk;
        private System.Windows.Forms.TextBox _txtDisk;
        private System.Windows.Forms.Label _lblIP;
        private System.Windows.Forms.TextBox _txtIP;
        private System.Windows.Forms.Label _lblMac;
        private System.Windows.Forms.TextBox _txtMac;
        private System.Windows.Forms.Label _lblLastSeen;
        private System.Windows.Forms.TextBox _txtLastSeen;
        private System.Windows.Forms.Label _lblAgent;
        private System.Windows.Forms.TextBox _txtAgent;
        private System.Windows.Forms.Label _lblStatus;
        private System.Windows.Forms.TextBox _txtStatus;
        private System.Windows.Forms.DataGridView _gridSoftware;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colNo;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colPublisher;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colVersion;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colInstalled;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colSize;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colFirstSeen;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colLastSeen;
        private System.Windows.Forms.DataGridViewTextBoxColumn _colStatus;
        private System.Windows.Forms.StatusStrip _statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel _statusLabel;
        private System.Windows.Forms.Panel _panelTop;
        private System.Windows.Forms.Label _lblTitle;
        private FormGlyph _glyph;
    }
}
