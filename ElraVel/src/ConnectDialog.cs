/*
 * Collects a reason for connecting to a host and, when a repository is given, sends it as an
 * access request and waits for the host's decision. Clicking Connect trims the reason, locks the
 * inputs and awaits the request. Approval stores the session token and certificate thumbprint and
 * closes with OK. Denial or an exception shows a message and unlocks the inputs so the user can
 * retry or cancel. Dragging the header panel moves the borderless window.
 */
using System.Windows.Forms;
using System.Drawing;
using System;
using ElraVel.UI;

namespace ElraVel;

public partial class ConnectDialog : Form
{

    // Fields
    public string Reason { get; private set; } = string.Empty;
    /// <summary>
    /// This and CertThumbprint stay empty unless the host approves the request.
    /// </summary>
    public string SessionToken { get; private set; } = string.Empty;
    public string CertThumbprint { get; private set; } = string.Empty;
    
    private string _hostName = string.Empty;
    /// <summary>
    /// Null when the parameterless constructor is used; Connect then closes with OK without sending
    /// any request.
    /// </summary>
    private readonly Core.Interfaces.IHostRepository? _repository;

    public ConnectDialog()
    {
        InitializeComponent();
        try
        {
            // The icon is read from an Art folder beside the executable; any exception leaves the
            // form's default icon in place.
            string customIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "app_icon.ico");
            if (File.Exists(customIconPath)) this.Icon = new Icon(customIconPath);
        }
        catch { }
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls and icon exist before the host and
    /// repository are stored.
    /// </summary>
    public ConnectDialog(string hostName, Core.Interfaces.IHostRepository repository) : this()
    {
        _hostName = hostName;
        _repository = repository;
    }

    // ModernUI Draggable implementation
    private bool _dragging;
    private Point _dragCursorPoint;
    private Point _dragFormPoint;

    private void ConnectDialog_Load(object? sender, EventArgs e)
    {
        _lblHeaderTitle.Text = "Connect to " + _hostName;
        _lblTitle.Text = "Please enter your reason for accessing this computer:";
        _txtReason.Focus();

        // The form moves by however far the cursor has moved since the press: pressing at
        // (100,100) with the form at (300,200), then moving to (130,90), puts the form at
        // (330,190).
        _pnlHeader.MouseDown += (s, ev) => {
            _dragging = true;
            _dragCursorPoint = Cursor.Position;
            _dragFormPoint = this.Location;
        };
        _pnlHeader.MouseMove += (s, ev) => {
            if (_dragging) this.Location = Point.Add(_dragFormPoint, new Size(Point.Subtract(Cursor.Position, new Size(_dragCursorPoint))));
        };
        _pnlHeader.MouseUp += (s, ev) => {
            _dragging = false;
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The border is drawn after the base paint so it sits on top of the background.
        ControlPaint.DrawBorder(e.Graphics, ClientRectangle, ModernUi.Border, ButtonBorderStyle.Solid);
    }

    private async void BtnConnect_Click(object? sender, EventArgs e)
    {
        // A blank or whitespace-only reason keeps the dialog open and turns the prompt into an
        // error message.
        if (string.IsNullOrWhiteSpace(_txtReason.Text))
        {
            _lblTitle.ForeColor = ModernUi.Danger;
            _lblTitle.Text = "Please enter a reason first!";
            return;
        }

        Reason = _txtReason.Text.Trim();
        
        // Disable UI during connection attempt
        _txtReason.Enabled = false;
        _btnConnect.Enabled = false;
        _btnCancel.Enabled = false;
        _lblTitle.ForeColor = ModernUi.Ink;
        _lblTitle.Text = "Request sent. Waiting for approval...";

        try
        {
            if (_repository != null)
            {
                // Status updates are discarded; the await resumes on the UI thread, so the
                // controls below can be changed directly.
                var decision = await _repository.RequestAccessAsync(_hostName, Reason, status => { });
                
                if (decision.Approved)
                {
                    SessionToken = decision.SessionToken;
                    CertThumbprint = decision.CertThumbprint;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    _lblTitle.ForeColor = ModernUi.Danger;
                    _lblTitle.Text = "Access Denied by Host.";
                    _txtReason.Enabled = true;
                    // The typed reason is kept, so the user can edit it and send it again.
                    _btnConnect.Text = "Try Again";
                    _btnConnect.Enabled = true;
                    _btnConnect.BackColor = ModernUi.Muted;
                    _btnCancel.Enabled = true;
                }
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _lblTitle.ForeColor = ModernUi.Danger;
            // Only enabled states are restored, so the button keeps any "Try Again" text and
            // colour from an earlier denial.
            _lblTitle.Text = $"Error: {ex.Message}";
            _txtReason.Enabled = true;
            _btnConnect.Enabled = true;
            _btnCancel.Enabled = true;
        }
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
