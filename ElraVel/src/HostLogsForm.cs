/*
 * Shows the log rows that ApiService fetches for one hostname, or for all computers when it is
 * null, in a read-only grid. The first showing and each Refresh click both go through
 * LoadLogsAsync, which replaces every row and reports the count below the grid.
 */
using System.ComponentModel;
using ElraVel.Core;
using ElraVel.UI;

namespace ElraVel;

/// <summary>
/// The log rows the gateway holds, for one computer or for all of them, newest as the server
/// sends them. Refresh asks again.
/// </summary>
public sealed class HostLogsForm : Form
{
    private readonly ApiService _api = new();
    private readonly string? _hostname;

    private IContainer? components = null;
    private Panel _header;
    private FormGlyph _glyph;
    private Label _title;
    private Button _refresh;
    private DataGridView _grid;
    private Label _status;

    /// <param name="hostname">The computer whose logs to show; null for all computers.</param>
    public HostLogsForm(string? hostname)
    {
        _hostname = hostname;
        InitializeComponent();
        Text = _title.Text = hostname == null ? "Logs - all computers" : "Logs - " + hostname;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await LoadLogsAsync();
    }

    private async void Refresh_Click(object? sender, EventArgs e) => await LoadLogsAsync();

    private async Task LoadLogsAsync()
    {
        // Refresh stays off until the rows are in, so two loads cannot run at once and mix their
        // rows.
        _refresh.Enabled = false;
        _status.Text = "Loading...";
        var logs = await _api.GetLogsAsync(_hostname);
        // The window may have closed during the wait, and its controls must not be touched then.
        if (IsDisposed) return;

        _grid.Rows.Clear();
        // Cells follow the column order Time, Computer, Level, Message, with the time shown to the
        // second on a 24-hour clock.
        foreach (var log in logs)
            _grid.Rows.Add(log.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), log.Hostname, log.Level, log.Message);
        _status.Text = $"{logs.Count} entries";
        _refresh.Enabled = true;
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
        _header = new Panel();
        _glyph = new FormGlyph();
        _title = new Label();
        _refresh = new Button();
        _grid = new DataGridView();
        _status = new Label();
        _header.SuspendLayout();
        ((ISupportInitialize)_grid).BeginInit();
        SuspendLayout();

        _header.BackColor = Color.White;
        _header.Controls.Add(_glyph);
        _header.Controls.Add(_title);
        _header.Controls.Add(_refresh);
        _header.Dock = DockStyle.Top;
        _header.Name = "_header";
        _header.Size = new Size(820, 52);

        _glyph.Glyph = "Logs";
        _glyph.Location = new Point(14, 10);
        _glyph.Name = "_glyph";
        _glyph.Size = new Size(32, 32);

        _title.AutoSize = true;
        _title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _title.ForeColor = Color.FromArgb(11, 61, 32);
        _title.Location = new Point(54, 14);
        _title.Name = "_title";

        _refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _refresh.BackColor = Color.White;
        _refresh.Cursor = Cursors.Hand;
        _refresh.FlatAppearance.BorderColor = Color.FromArgb(205, 222, 212);
        _refresh.FlatStyle = FlatStyle.Flat;
        _refresh.ForeColor = Color.FromArgb(11, 61, 32);
        _refresh.Location = new Point(714, 11);
        _refresh.Name = "_refresh";
        _refresh.Size = new Size(90, 30);
        _refresh.TabIndex = 0;
        _refresh.Text = "Refresh";
        _refresh.UseVisualStyleBackColor = false;
        _refresh.Click += Refresh_Click;

        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.Columns.Add("Time", "Time");
        _grid.Columns.Add("Computer", "Computer");
        _grid.Columns.Add("Level", "Level");
        _grid.Columns.Add("Message", "Message");
        _grid.Columns[0].Width = 140;
        _grid.Columns[1].Width = 130;
        _grid.Columns[2].Width = 80;
        _grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Dock = DockStyle.Fill;
        _grid.GridColor = Color.FromArgb(205, 222, 212);
        _grid.Name = "_grid";
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.TabIndex = 1;

        _status.BackColor = Color.White;
        _status.Dock = DockStyle.Bottom;
        _status.ForeColor = Color.FromArgb(84, 110, 96);
        _status.Name = "_status";
        _status.Padding = new Padding(10, 0, 0, 0);
        _status.Size = new Size(820, 26);
        _status.TextAlign = ContentAlignment.MiddleLeft;

        BackColor = ModernUi.Surface;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(820, 480);
        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(_header);
        Font = new Font("Segoe UI", 9F);
        Name = "HostLogsForm";
        StartPosition = FormStartPosition.CenterScreen;
        _header.ResumeLayout(false);
        _header.PerformLayout();
        ((ISupportInitialize)_grid).EndInit();
        ResumeLayout(false);
    }
}
