using ElraVel.UI;
using System.Drawing;
using System.Windows.Forms;

namespace ElraVel;

partial class ConnectDialog
{

    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Label _lblTitle;
    private System.Windows.Forms.TextBox _txtReason;
    private System.Windows.Forms.Button _btnConnect;
    private System.Windows.Forms.Button _btnCancel;
    private System.Windows.Forms.Panel _pnlHeader;
    private System.Windows.Forms.Label _lblHeaderTitle;
    private FormGlyph _glyph;
    private System.Windows.Forms.Panel _pnlCard;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this._lblTitle = new System.Windows.Forms.Label();
        this._txtReason = new System.Windows.Forms.TextBox();
        this._btnConnect = new System.Windows.Forms.Button();
        this._btnCancel = new System.Windows.Forms.Button();
        this._pnlHeader = new System.Windows.Forms.Panel();
        this._lblHeaderTitle = new System.Windows.Forms.Label();
        this._glyph = new ElraVel.UI.FormGlyph();
        this._pnlCard = new System.Windows.Forms.Panel();
        
        this._pnlHeader.SuspendLayout();
        this._pnlCard.SuspendLayout();
        this.SuspendLayout();
        
        // Header Panel (Mint like MainForm)
        this._pnlHeader.BackColor = Color.FromArgb(243, 248, 245);
        this._pnlHeader.Controls.Add(this._glyph);
        this._pnlHeader.Controls.Add(this._lblHeaderTitle);
        this._pnlHeader.Dock = DockStyle.Top;
        this._pnlHeader.Height = 50;
        this._pnlHeader.Name = "_pnlHeader";
        
        this._lblHeaderTitle.Text = "Request Remote Access";
        this._lblHeaderTitle.ForeColor = Color.FromArgb(11, 61, 32); // Forest Text
        this._lblHeaderTitle.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
        this._lblHeaderTitle.Location = new System.Drawing.Point(55, 14);
        this._lblHeaderTitle.AutoSize = true;

        this._glyph.Glyph = "Monitor";
        this._glyph.Location = new System.Drawing.Point(15, 9);
        this._glyph.Name = "_glyph";
        this._glyph.Size = new System.Drawing.Size(32, 32);
        this._glyph.TabIndex = 5;
        this._glyph.TabStop = false;

        // Main content card — holds prompt + reason box so everything reads as one block
        this._pnlCard.BackColor = Color.White;
        this._pnlCard.Controls.Add(this._lblTitle);
        this._pnlCard.Controls.Add(this._txtReason);
        this._pnlCard.Location = new System.Drawing.Point(15, 62);
        this._pnlCard.Name = "_pnlCard";
        this._pnlCard.Size = new System.Drawing.Size(420, 140);
        this._pnlCard.TabIndex = 1;

        // Label
        this._lblTitle.AutoSize = false;
        this._lblTitle.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular);
        this._lblTitle.ForeColor = Color.FromArgb(84, 110, 96); // Muted
        this._lblTitle.Location = new System.Drawing.Point(13, 8);
        this._lblTitle.Name = "_lblTitle";
        this._lblTitle.Size = new System.Drawing.Size(400, 40);
        this._lblTitle.TabIndex = 0;
        this._lblTitle.Text = "Enter reason for invalid connection:";

        // TextBox
        this._txtReason.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular);
        this._txtReason.ForeColor = Color.FromArgb(11, 61, 32);
        this._txtReason.Location = new System.Drawing.Point(16, 50);
        this._txtReason.Multiline = true;
        this._txtReason.Name = "_txtReason";
        this._txtReason.Size = new System.Drawing.Size(388, 80);
        this._txtReason.TabIndex = 1;

        // Connect Button
        this._btnConnect.BackColor = Color.FromArgb(11, 61, 32);
        this._btnConnect.FlatAppearance.BorderColor = Color.FromArgb(11, 61, 32);
        this._btnConnect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this._btnConnect.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        this._btnConnect.ForeColor = Color.White;
        this._btnConnect.Location = new System.Drawing.Point(253, 210);
        this._btnConnect.Name = "_btnConnect";
        this._btnConnect.Size = new System.Drawing.Size(160, 40);
        this._btnConnect.TabIndex = 2;
        this._btnConnect.Text = "Connect";
        this._btnConnect.UseVisualStyleBackColor = false;
        this._btnConnect.Click += new System.EventHandler(this.BtnConnect_Click);
        this._btnConnect.Cursor = System.Windows.Forms.Cursors.Hand;

        // Cancel Button
        this._btnCancel.BackColor = Color.White;
        this._btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this._btnCancel.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Regular);
        this._btnCancel.ForeColor = Color.FromArgb(11, 61, 32);
        this._btnCancel.Location = new System.Drawing.Point(25, 210);
        this._btnCancel.Name = "_btnCancel";
        this._btnCancel.Size = new System.Drawing.Size(100, 40);
        this._btnCancel.TabIndex = 3;
        this._btnCancel.Text = "Cancel";
        this._btnCancel.UseVisualStyleBackColor = false;
        this._btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
        this._btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;

        // Form
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = Color.FromArgb(243, 248, 245);
        this.ClientSize = new System.Drawing.Size(450, 275);
        this.Controls.Add(this._pnlHeader);
        this.Controls.Add(this._btnCancel);
        this.Controls.Add(this._btnConnect);
        this.Controls.Add(this._pnlCard);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
        this.Name = "ConnectDialog";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Request Access";
        this.Load += new System.EventHandler(this.ConnectDialog_Load);
        
        this._pnlHeader.ResumeLayout(false);
        this._pnlHeader.PerformLayout();
        this._pnlCard.ResumeLayout(false);
        this._pnlCard.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
