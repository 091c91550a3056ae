using System;
using System.Drawing;
using System.Windows.Forms;
using ElraVel.Core;
using ElraVel.Engine;

namespace ElraVel;

/// <summary>
/// What the guest's session indicator can tell after the link is already
/// gone. The indicator bar is torn down when the client disconnects, so this
/// window is raised on the indicator's own thread just before that teardown so
/// it outlives it.
///
/// Non-modal and self-dismissing on purpose: it is told about an event that has
/// already happened, it must not make the user answer for something they did not
/// do, and it exits with the client regardless.
/// </summary>
public sealed class SessionSummaryForm : Form
{
    private static readonly TimeSpan VisibleFor = TimeSpan.FromSeconds(25);

    // Stated once and used for every edge.
    private const int Inset = 16;
    private const int BodyWrapWidth = 460;

    private System.ComponentModel.IContainer? components;
    private Label _body = null!;
    private Label _heading = null!;
    private Button _close = null!;
    private readonly System.Windows.Forms.Timer _dismiss = new System.Windows.Forms.Timer();

    public SessionSummaryForm(SessionAudit audit)
    {
        InitializeComponent();

        Text = Strings.Get("Summary_Window");
        _heading.Text = Strings.Get("Summary_Heading");
        _heading.ForeColor = audit.HasNotableEvents
            ? Color.FromArgb(176, 42, 55)   // danger red
            : Color.FromArgb(14, 92, 65);   // slime-green

        _body.Text = string.Join(Environment.NewLine, audit.Summarize());
        _close.Text = Strings.Get("Summary_Close");

        GrowToFitText();
        PositionInCorner();

        _dismiss.Interval = (int)VisibleFor.TotalMilliseconds;
        _dismiss.Tick += (_, _) => Close();
    }

    /// <summary>Same lesson as the indicator bar: the form's size is
    /// chosen from the text it will carry, never the other way round. The
    /// designer size stays as the floor, then the window grows to the measured
    /// body — so one extra line of summary never spills below the button.</summary>
    private void GrowToFitText()
    {
        Size designer = ClientSize;
        int inset = LogicalToDeviceUnits(Inset);

        _heading.Height = Math.Max(
            _heading.Height,
            TextRenderer.MeasureText(_heading.Text, _heading.Font).Height + LogicalToDeviceUnits(10));

        _body.AutoSize = true;
        _body.MaximumSize = new Size(LogicalToDeviceUnits(BodyWrapWidth), 0);
        Size body = _body.PreferredSize;
        _body.AutoSize = false;
        _body.MaximumSize = Size.Empty;
        // Fill the middle so the close strip can cling to the bottom edge.
        _body.Dock = DockStyle.Fill;

        ClientSize = new Size(
            Math.Max(designer.Width, body.Width + inset * 2 + LogicalToDeviceUnits(20)),
            Math.Max(designer.Height, body.Height + _heading.Height + _close.Height + inset * 2 + LogicalToDeviceUnits(12)));
    }

    /// <summary>Control.LogicalToDeviceUnits, which Mono lacks: the same scaling by the screen's DPI.</summary>
    private new int LogicalToDeviceUnits(int value) { using var screen = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(value * screen.DpiX / 96f); }

    private void Close_Click(object? sender, EventArgs e) => Close();

    /// <summary>Bottom-right, matching the indicator bar it took over from, one
    /// logical inset from the edges.</summary>
    private void PositionInCorner()
    {
        var area = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        int inset = LogicalToDeviceUnits(Inset);
        Location = new Point(area.Right - Width - inset, area.Bottom - Height - inset);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _dismiss.Start();
    }

    /// <summary>Informational, not a request for the user's attention: the
    /// session it reports on is already over.</summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _dismiss.Stop();
        _dismiss.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Raise it from any thread — the indicator bar lives on its own UI thread,
    /// so this first hops onto it. Best effort throughout: a window that fails
    /// to appear must never block or fail the shutdown it is reporting on.
    /// </summary>
    public static void ShowFor(SessionAudit audit, Control uiThread)
    {
        try
        {
            if (!SecurityPolicy.NotifyOnSessionEnd) return;
            if (uiThread.IsDisposed) return;

            uiThread.BeginInvoke(new MethodInvoker(() =>
            {
                try
                {
                    if (uiThread.IsDisposed) return;
                    new SessionSummaryForm(audit).Show();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "Could not show the session summary.");
                }
            }));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not schedule the session summary.");
        }
    }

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
        _body = new Label();
        _heading = new Label();
        _close = new Button();
        SuspendLayout();
        //
        // _body
        //
        _body.AutoSize = false;
        _body.Dock = DockStyle.Fill;
        _body.ForeColor = Color.FromArgb(24, 24, 24);
        _body.Location = new Point(Inset, 46);
        _body.Name = "_body";
        _body.Size = new Size(468, 220);
        _body.TabIndex = 1;
        _body.Text = "Support team was connected for 12 minutes.\r\n1 file (117 KB) was copied to this computer:\r\n    report.pdf (117 KB)";
        _body.TextAlign = ContentAlignment.TopLeft;
        //
        // _heading
        //
        _heading.AutoSize = false;
        _heading.Dock = DockStyle.Top;
        _heading.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _heading.ForeColor = Color.FromArgb(24, 24, 24);
        _heading.Location = new Point(Inset, Inset);
        _heading.Name = "_heading";
        _heading.Size = new Size(468, 30);
        _heading.TabIndex = 2;
        _heading.Text = "The remote session has ended";
        //
        // _close
        //
        _close.BackColor = Color.White;
        _close.Cursor = Cursors.Hand;
        _close.Dock = DockStyle.Bottom;
        _close.FlatAppearance.BorderColor = Color.FromArgb(214, 214, 214);
        _close.FlatStyle = FlatStyle.Flat;
        _close.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        _close.ForeColor = Color.FromArgb(24, 24, 24);
        _close.Location = new Point(Inset, 266);
        _close.Name = "_close";
        _close.Size = new Size(468, 34);
        _close.TabIndex = 0;
        _close.Text = "Close";
        _close.UseVisualStyleBackColor = false;
        _close.Click += Close_Click;
        //
        // SessionSummaryForm
        //
        BackColor = Color.FromArgb(246, 246, 246);
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(500, 316);
        Controls.Add(_body);
        Controls.Add(_close);
        Controls.Add(_heading);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SessionSummaryForm";
        Padding = new Padding(Inset);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = "Remote session ended";
        ResumeLayout(false);
    }
}
