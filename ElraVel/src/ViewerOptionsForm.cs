/*
 * Shows a modal options dialog that preloads the caller's current display fit and image quality.
 * The user picks Fit or Stretch and one of three quality steps, and the choice comes back through
 * SelectedFit and SelectedQuality. The OK button both closes the dialog with DialogResult.OK and
 * runs Ok_Click, so the properties are rewritten only on OK. On Cancel they keep the values the
 * constructor stored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ElraVel.UI;

namespace ElraVel;

public class ViewerOptionsForm : Form
{
    private System.ComponentModel.IContainer? components = null;

    private Panel _header = null!;
    private Label _title = null!;
    private FormGlyph _glyph = null!;
    private GroupBox _viewGroup = null!;
    private RadioButton _rbFit = null!;
    private RadioButton _rbStretch = null!;
    private GroupBox _qualityGroup = null!;
    private FlowLayoutPanel _qualityFlow = null!;
    private RadioButton _rbQualityHigh = null!;
    private RadioButton _rbQualityMed = null!;
    private RadioButton _rbQualityLow = null!;
    private Button _btnOk = null!;
    private Button _btnCancel = null!;

    public FrameFit SelectedFit { get; private set; }
    public int SelectedQuality { get; private set; } = 60;

    public ViewerOptionsForm(int currentQuality, FrameFit currentFit)
    {
        InitializeComponent();

        SelectedQuality = currentQuality;
        SelectedFit = currentFit;

        if (currentFit == FrameFit.Fit)
        {
            _rbFit.Checked = true;
        }
        else
        {
            _rbStretch.Checked = true;
        }

        // Snaps any quality onto the three buttons: 90 and up is High, 30 and below is Low, and
        // everything between is Med, so 75 shows Med and becomes 60 if OK is pressed.
        if (currentQuality >= 90)
        {
            _rbQualityHigh.Checked = true;
        }
        else if (currentQuality <= 30)
        {
            _rbQualityLow.Checked = true;
        }
        else
        {
            _rbQualityMed.Checked = true;
        }

        LoadIcon();
    }

    private void LoadIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
            if (File.Exists(iconPath))
            {
                this.Icon = new Icon(iconPath);
            }
        }
        catch
        {
            // Ignore missing or invalid icon.
        }
    }

    private void Ok_Click(object? sender, EventArgs e)
    {
        SelectedFit = _rbFit.Checked ? FrameFit.Fit : FrameFit.Stretch;

        // Only the fixed values 90, 60 or 30 come back, so a starting quality of 95 shows High and
        // returns as 90.
        if (_rbQualityHigh.Checked) SelectedQuality = 90;
        else if (_rbQualityLow.Checked) SelectedQuality = 30;
        else SelectedQuality = 60;
    }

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
        _header = new Panel();
        _title = new Label();
        _glyph = new FormGlyph();
        _viewGroup = new GroupBox();
        _rbFit = new RadioButton();
        _rbStretch = new RadioButton();
        _qualityGroup = new GroupBox();
        _qualityFlow = new FlowLayoutPanel();
        _rbQualityHigh = new RadioButton();
        _rbQualityMed = new RadioButton();
        _rbQualityLow = new RadioButton();
        _btnOk = new Button();
        _btnCancel = new Button();

        _header.SuspendLayout();
        _viewGroup.SuspendLayout();
        _qualityGroup.SuspendLayout();
        _qualityFlow.SuspendLayout();
        this.SuspendLayout();

        // 
        // _header
        // 
        _header.BackColor = ModernUi.Surface;
        _header.Controls.Add(_glyph);
        _header.Controls.Add(_title);
        _header.Dock = DockStyle.Top;
        _header.Location = new Point(0, 0);
        _header.Name = "_header";
        _header.Size = new Size(294, 50);
        _header.TabIndex = 0;

        // 
        // _title
        // 
        _title.AutoSize = true;
        _title.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point);
        _title.ForeColor = ModernUi.Ink;
        _title.Location = new Point(55, 14);
        _title.Name = "_title";
        _title.Size = new Size(170, 21);
        _title.TabIndex = 0;
        _title.Text = "Connection Options";

        // 
        // _glyph
        // 
        _glyph.Glyph = "Settings";
        _glyph.Location = new Point(15, 9);
        _glyph.Name = "_glyph";
        _glyph.Size = new Size(32, 32);
        _glyph.TabIndex = 1;
        _glyph.TabStop = false;

        // 
        // _viewGroup
        // 
        _viewGroup.BackColor = ModernUi.Card;
        _viewGroup.ForeColor = ModernUi.Ink;
        _viewGroup.Controls.Add(_rbFit);
        _viewGroup.Controls.Add(_rbStretch);
        _viewGroup.Location = new Point(12, 62);
        _viewGroup.Name = "_viewGroup";
        _viewGroup.Size = new Size(260, 80);
        _viewGroup.TabIndex = 1;
        _viewGroup.TabStop = false;
        _viewGroup.Text = "Display Mode";

        // 
        // _rbFit
        // 
        _rbFit.AutoSize = true;
        _rbFit.Checked = true;
        _rbFit.Location = new Point(20, 25);
        _rbFit.Name = "_rbFit";
        _rbFit.Size = new Size(190, 19);
        _rbFit.TabIndex = 0;
        _rbFit.TabStop = true;
        _rbFit.Text = "Fit to Window (Recommended)";

        // 
        // _rbStretch
        // 
        _rbStretch.AutoSize = true;
        _rbStretch.Location = new Point(20, 50);
        _rbStretch.Name = "_rbStretch";
        _rbStretch.Size = new Size(160, 19);
        _rbStretch.TabIndex = 1;
        _rbStretch.Text = "Stretch to Fill (Distorted)";

        // 
        // _qualityGroup
        // 
        _qualityGroup.BackColor = ModernUi.Card;
        _qualityGroup.ForeColor = ModernUi.Ink;
        _qualityGroup.Controls.Add(_qualityFlow);
        _qualityGroup.Location = new Point(12, 150);
        _qualityGroup.Name = "_qualityGroup";
        _qualityGroup.Size = new Size(260, 60);
        _qualityGroup.TabIndex = 2;
        _qualityGroup.TabStop = false;
        _qualityGroup.Text = "Image Quality";

        // 
        // _qualityFlow
        // 
        _qualityFlow.Controls.Add(_rbQualityHigh);
        _qualityFlow.Controls.Add(_rbQualityMed);
        _qualityFlow.Controls.Add(_rbQualityLow);
        _qualityFlow.Dock = DockStyle.Fill;
        _qualityFlow.Location = new Point(3, 19);
        _qualityFlow.Name = "_qualityFlow";
        _qualityFlow.Padding = new Padding(5);
        _qualityFlow.Size = new Size(254, 38);
        _qualityFlow.TabIndex = 0;

        // 
        // _rbQualityHigh
        // 
        _rbQualityHigh.AutoSize = true;
        _rbQualityHigh.Name = "_rbQualityHigh";
        _rbQualityHigh.Size = new Size(50, 19);
        _rbQualityHigh.TabIndex = 0;
        _rbQualityHigh.Text = "High";

        // 
        // _rbQualityMed
        // 
        _rbQualityMed.AutoSize = true;
        _rbQualityMed.Name = "_rbQualityMed";
        _rbQualityMed.Size = new Size(48, 19);
        _rbQualityMed.TabIndex = 1;
        _rbQualityMed.Text = "Med";

        // 
        // _rbQualityLow
        // 
        _rbQualityLow.AutoSize = true;
        _rbQualityLow.Name = "_rbQualityLow";
        _rbQualityLow.Size = new Size(47, 19);
        _rbQualityLow.TabIndex = 2;
        _rbQualityLow.Text = "Low";

        // 
        // _btnOk
        // 
        _btnOk.BackColor = ModernUi.Ink;
        _btnOk.Cursor = Cursors.Hand;
        _btnOk.DialogResult = DialogResult.OK;
        _btnOk.FlatAppearance.BorderColor = ModernUi.Ink;
        _btnOk.FlatStyle = FlatStyle.Flat;
        _btnOk.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        _btnOk.ForeColor = Color.White;
        _btnOk.Location = new Point(110, 225);
        _btnOk.Name = "_btnOk";
        _btnOk.Size = new Size(75, 23);
        _btnOk.TabIndex = 3;
        _btnOk.Text = "OK";
        _btnOk.UseVisualStyleBackColor = false;
        _btnOk.Click += Ok_Click;

        // 
        // _btnCancel
        // 
        _btnCancel.BackColor = ModernUi.Card;
        _btnCancel.Cursor = Cursors.Hand;
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.FlatAppearance.BorderColor = ModernUi.Border;
        _btnCancel.FlatStyle = FlatStyle.Flat;
        _btnCancel.ForeColor = ModernUi.Ink;
        _btnCancel.Location = new Point(197, 225);
        _btnCancel.Name = "_btnCancel";
        _btnCancel.Size = new Size(75, 23);
        _btnCancel.TabIndex = 4;
        _btnCancel.Text = "Cancel";
        _btnCancel.UseVisualStyleBackColor = false;

        // 
        // ViewerOptionsForm
        // 
        this.AcceptButton = _btnOk;
        this.BackColor = ModernUi.Surface;
        this.CancelButton = _btnCancel;
        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(294, 264);
        this.Controls.Add(_header);
        this.Controls.Add(_viewGroup);
        this.Controls.Add(_qualityGroup);
        this.Controls.Add(_btnOk);
        this.Controls.Add(_btnCancel);
        this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ViewerOptionsForm";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Options";
        this.TopMost = true;

        _header.ResumeLayout(false);
        _header.PerformLayout();
        _viewGroup.ResumeLayout(false);
        _viewGroup.PerformLayout();
        _qualityGroup.ResumeLayout(false);
        _qualityFlow.ResumeLayout(false);
        _qualityFlow.PerformLayout();
        this.ResumeLayout(false);
    }
}
