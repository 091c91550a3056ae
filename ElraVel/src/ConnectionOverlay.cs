using System;
using System.Drawing;
using System.Windows.Forms;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// A full-window progress / failure layer drawn over the remote display, so
/// the operator sees what is happening instead of a frozen screen.
/// </summary>
public sealed class ConnectionOverlay : Panel
{
    private const int TextWidth = 460;

    /// <summary>
    /// Raised when the user clicks the retry button shown on a retryable failure.
    /// </summary>
    public event EventHandler? RetryRequested;

    private readonly Label _headline = new();
    private readonly Label _detail = new();
    private readonly Button _retry = new();
    private readonly Button _close = new();
    private readonly FlowLayoutPanel _buttons = new();
    private readonly TableLayoutPanel _column = new();
    private readonly Panel _centre = new();

    public ConnectionOverlay()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(9, 48, 26);

        // One centred column: headline, supporting text, actions.
        _column.ColumnCount = 1;
        _column.RowCount = 3;
        _column.AutoSize = true;
        _column.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        for (int i = 0; i < 3; i++)
        {
            _column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        _headline.AutoSize = true;
        _headline.MaximumSize = new Size(TextWidth, 0);
        _headline.TextAlign = ContentAlignment.MiddleCenter;
        _headline.ForeColor = Color.White;
        _headline.Font = new Font("Segoe UI", 13F, FontStyle.Regular);
        _headline.Anchor = AnchorStyles.None;
        _headline.Margin = new Padding(0, 0, 0, 10);

        _detail.AutoSize = true;
        _detail.MaximumSize = new Size(TextWidth, 0);
        _detail.TextAlign = ContentAlignment.TopCenter;
        _detail.ForeColor = Color.FromArgb(160, 184, 170);
        _detail.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        _detail.Anchor = AnchorStyles.None;
        _detail.Margin = new Padding(0, 0, 0, 18);

        // Both buttons sit side by side in an auto-sized row centred in the column.
        _buttons.FlowDirection = FlowDirection.LeftToRight;
        _buttons.WrapContents = false;
        _buttons.AutoSize = true;
        _buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _buttons.Anchor = AnchorStyles.None;
        _buttons.Margin = Padding.Empty;

        _retry.Text = "Try again";
        _retry.AutoSize = true;
        _retry.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _retry.Padding = new Padding(18, 6, 18, 6);
        _retry.FlatStyle = FlatStyle.Flat;
        _retry.ForeColor = ModernUi.Ink;
        _retry.BackColor = Color.White;
        _retry.FlatAppearance.BorderColor = Color.White;
        _retry.Visible = false;
        _retry.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);

        _close.Text = "Close";
        _close.AutoSize = true;
        _close.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _close.Padding = new Padding(18, 6, 18, 6);
        _close.FlatStyle = FlatStyle.Flat;
        _close.ForeColor = Color.White;
        _close.BackColor = Color.FromArgb(51, 84, 66);
        _close.FlatAppearance.BorderSize = 0;
        _close.Visible = false;
        _close.Click += (_, _) => FindForm()?.Close();

        _buttons.Controls.Add(_retry);
        _buttons.Controls.Add(_close);

        _column.Controls.Add(_headline, 0, 0);
        _column.Controls.Add(_detail, 0, 1);
        _column.Controls.Add(_buttons, 0, 2);

        // The column sits in a filling carrier panel and is re-centred whenever
        // the carrier lays out.
        _centre.Dock = DockStyle.Fill;
        _centre.Controls.Add(_column);
        _centre.Layout += (_, _) => Reposition();

        Controls.Add(_centre);
    }

    /// <summary>Shows progress for a step — no close / retry.</summary>
    public void ShowWorking(string headline, string detail = "")
    {
        Apply(headline, detail, canRetry: false, canClose: false);
    }

    /// <summary>Shows a terminal failure with a close and, if applicable, a retry.</summary>
    public void ShowFailure(string headline, string detail, bool canRetry = true)
    {
        Apply(headline, detail, canRetry, canClose: true);
    }

    public void HideOverlay()
    {
        OnUiThread(() => Visible = false);
    }

    private void Apply(string headline, string detail, bool canRetry, bool canClose)
    {
        OnUiThread(() =>
        {
            _headline.Text = headline;
            _detail.Text = detail;
            _retry.Visible = canRetry;
            _close.Visible = canClose;
            Visible = true;
            BringToFront();
            Reposition();
        });
    }

    private void Reposition()
    {
        _column.Left = Math.Max(0, (_centre.ClientSize.Width - _column.Width) / 2);
        _column.Top = Math.Max(0, (_centre.ClientSize.Height - _column.Height) / 2);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Reposition();
    }

    /// <summary>
    /// Transport events may arrive on a thread-pool thread; updates are
    /// marshalled to the UI thread, and failures are logged rather than thrown.
    /// </summary>
    private void OnUiThread(Action action)
    {
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(action));
            }
            else
            {
                action();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not update the connection overlay.");
        }
    }
}
