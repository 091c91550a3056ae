using System.Drawing;
using System.Windows.Forms;

namespace ElraVel
{
    public sealed partial class AgentCredentialsForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._explanation = new System.Windows.Forms.Label();
            this._idCaption = new System.Windows.Forms.Label();
            this._id = new System.Windows.Forms.Label();
            this._passwordCaption = new System.Windows.Forms.Label();
            this._password = new System.Windows.Forms.Label();
            this._refresh = new System.Windows.Forms.Button();
            this._close = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // _explanation
            this._explanation.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._explanation.Location = new System.Drawing.Point(20, 20);
            this._explanation.Name = "_explanation";
            this._explanation.Size = new System.Drawing.Size(360, 60);
            this._explanation.TabIndex = 0;
            this._explanation.Text = "Give these two numbers to the person helping you. Without them, nobody can connect to this computer.";
            // _idCaption
            this._idCaption.AutoSize = true;
            this._idCaption.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            this._idCaption.Location = new System.Drawing.Point(20, 92);
            this._idCaption.Name = "_idCaption";
            this._idCaption.Size = new System.Drawing.Size(100, 15);
            this._idCaption.TabIndex = 1;
            this._idCaption.Text = "Your computer ID";
            // _id
            this._id.AutoSize = true;
            this._id.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold);
            this._id.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._id.Location = new System.Drawing.Point(20, 111);
            this._id.Name = "_id";
            this._id.Size = new System.Drawing.Size(180, 30);
            this._id.TabIndex = 2;
            this._id.Text = "000 000 000";
            // _passwordCaption
            this._passwordCaption.AutoSize = true;
            this._passwordCaption.ForeColor = System.Drawing.Color.FromArgb(84, 110, 96);
            this._passwordCaption.Location = new System.Drawing.Point(20, 153);
            this._passwordCaption.Name = "_passwordCaption";
            this._passwordCaption.Size = new System.Drawing.Size(57, 15);
            this._passwordCaption.TabIndex = 3;
            this._passwordCaption.Text = "Password";
            // _password
            this._password.AutoSize = true;
            this._password.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold);
            this._password.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._password.Location = new System.Drawing.Point(20, 172);
            this._password.Name = "_password";
            this._password.Size = new System.Drawing.Size(150, 30);
            this._password.TabIndex = 4;
            this._password.Text = "XXXXXXXX";
            // _refresh
            this._refresh.AutoSize = true;
            this._refresh.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._refresh.BackColor = System.Drawing.Color.White;
            this._refresh.Cursor = Cursors.Hand;
            this._refresh.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(205, 222, 212);
            this._refresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._refresh.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._refresh.Location = new System.Drawing.Point(20, 220);
            this._refresh.Name = "_refresh";
            this._refresh.Padding = new Padding(16, 6, 16, 6);
            this._refresh.Size = new System.Drawing.Size(150, 33);
            this._refresh.TabIndex = 5;
            this._refresh.Text = "New password";
            this._refresh.UseVisualStyleBackColor = false;
            this._refresh.Click += new System.EventHandler(this.Refresh_Click);
            // _close
            this._close.AutoSize = true;
            this._close.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this._close.BackColor = System.Drawing.Color.White;
            this._close.Cursor = Cursors.Hand;
            this._close.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(205, 222, 212);
            this._close.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._close.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
            this._close.Location = new System.Drawing.Point(178, 220);
            this._close.Name = "_close";
            this._close.Padding = new Padding(16, 6, 16, 6);
            this._close.Size = new System.Drawing.Size(90, 33);
            this._close.TabIndex = 6;
            this._close.Text = "Close";
            this._close.UseVisualStyleBackColor = false;
            this._close.Click += new System.EventHandler(this.Close_Click);
            // AgentCredentialsForm
            this.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
            this.CancelButton = this._close;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 273);
            this.Controls.Add(this._explanation);
            this.Controls.Add(this._idCaption);
            this.Controls.Add(this._id);
            this.Controls.Add(this._passwordCaption);
            this.Controls.Add(this._password);
            this.Controls.Add(this._refresh);
            this.Controls.Add(this._close);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AgentCredentialsForm";
            this.Padding = new Padding(20);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Allow remote help";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label _explanation;
        private Label _idCaption;
        private Label _id;
        private Label _passwordCaption;
        private Label _password;
        private Button _refresh;
        private Button _close;
    }
}
