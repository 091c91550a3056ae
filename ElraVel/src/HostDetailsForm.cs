/*
 * Shows one host's details in read-only text boxes and lists its installed software, fetched
 * through the API client, in a grid. The constructor builds the designer controls first, then
 * fills the text fields from the HostInfo it was given, then starts the software load. The text
 * fields must be filled after InitializeComponent, because it creates those controls.
 */
using ElraVel.Core;
using ElraVel.Core.Interfaces;
using System;
using System.Windows.Forms;

namespace ElraVel
{
    public partial class HostDetailsForm : Form
    {
        private readonly HostInfo _host;
        private readonly IApiClient _api;

        public HostDetailsForm(HostInfo host)
        {
            InitializeComponent();
            _host = host;
            _api = new ApiService();
            SetupUI();
            LoadSoftware();
        }

        private void SetupUI()
        {
            this.Text = $"{_host.Hostname} - Details";
            // The title shows the hostname alone when the friendly name is empty; otherwise it
            // reads "hostname (name)".
            _lblTitle.Text = string.IsNullOrEmpty(_host.Name) ? _host.Hostname : $"{_host.Hostname} ({_host.Name})";
            
            _txtHostname.Text = _host.Hostname;
            _txtFriendlyName.Text = _host.Name;
            _txtUser.Text = _host.LoggedUserDisplay;
            _txtStatus.Text = _host.Status.ToUpper();
            _txtAgent.Text = _host.AgentVersion ?? "-";
            _txtLastSeen.Text = _host.LastSeen.ToString("g");

            _txtCPU.Text = $"{_host.CPUName} ({_host.CPUCores} Cores)";
            _txtRAM.Text = $"{_host.RAMFreeGB:F1} / {_host.RAMTotalGB:F1} GB Free";
            _txtOS.Text = $"{_host.OSName} {_host.OSVersion} ({_host.OSArchitecture})";
            _txtDisk.Text = $"{_host.DiskSystemFreeGB:F1} / {_host.DiskSystemTotalGB:F1} GB Free";
            _txtIP.Text = _host.IPAddress;
            _txtMac.Text = _host.MacAddress;
        }

        /// <summary>
        /// Because this is async void, the constructor does not wait for it. The grid fills after
        /// the form is already showing, and all errors have to be caught in here.
        /// </summary>
        private async void LoadSoftware()
        {
            try
            {
                var software = await _api.GetHostSoftwareAsync(_host.Hostname);
                _gridSoftware.Rows.Clear();
                double totalSizeMB = 0;
                int no = 1;

                foreach (var s in software)
                {
                    string dateStr = s.InstallDate?.ToString("yyyy-MM-dd") ?? "-";
                    string firstSeen = s.FirstSeen?.ToString("yyyy-MM-dd HH:mm") ?? "-";
                    string lastSeen = s.LastSeen?.ToString("yyyy-MM-dd HH:mm") ?? "-";
                    // InstallSize is divided by 1024 twice, so it is read as bytes. For example,
                    // 5,242,880 becomes 5.00 MB. A value of zero or less counts as 0 and is shown
                    // as "-".
                    double sizeMB = s.InstallSize > 0 ? s.InstallSize / 1024.0 / 1024.0 : 0;
                    totalSizeMB += sizeMB;

                    _gridSoftware.Rows.Add(
                        no++,
                        s.SoftwareName,
                        s.Publisher,
                        s.Version,
                        dateStr,
                        sizeMB > 0 ? sizeMB.ToString("N2") : "-",
                        firstSeen,
                        lastSeen,
                        s.InstallStatus
                    );
                }

                // Totals above 1024 MB switch to GB. For example, 2048 MB is shown as "2.00 GB".
                string totalDisplay = totalSizeMB > 1024 ? $"{totalSizeMB / 1024:N2} GB" : $"{totalSizeMB:N2} MB";
                _statusLabel.Text = $"Total Software: {software.Count} | Total Size: {totalDisplay}";
            }
            catch (Exception ex)
            {
                // A failed fetch or fill keeps whatever rows are already in the grid and reports
                // the error in the status label and a message box.
                _statusLabel.Text = "Error loading software.";
                MessageBox.Show($"Failed to load software: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
