using System.Drawing;
using ElraVel.Engine;

namespace ElraVel;

/// <summary>
/// Looks inside the other computer's files and copies them in either direction, one file on the
/// wire at a time.
/// </summary>
public sealed partial class RemoteFilesForm : Form
{
    public RemoteFilesForm(RemoteViewerForm session)
    {
        _session = session;
        InitializeComponent();

        _bar.Renderer = ElraVel.UI.MonochromeToolStripColors.CreateRenderer();
        _list.SmallImageList = ShellIcons.List;
        UpdateButtons();
    }

    private readonly RemoteViewerForm _session;

    /// <summary>
    /// Where we are. Starts empty so the host decides whether "empty" means the disks or the home
    /// folder, and reports the answer back rather than us guessing.
    /// </summary>
    private string _path = "";

    private readonly Queue<PendingCopy> _queue = [];

    /// <summary>What is on the wire right now. One at a time, because the connection is too.</summary>
    private PendingCopy? _current;

    /// <summary>
    /// The folder whose listing is awaited so that everything in it can be queued, and the local
    /// folder it is copied into.
    /// </summary>
    private (string folder, string into)? _walking;

    /// <summary>Folders still to be walked, each with the local folder it is copied into.</summary>
    private readonly Queue<(string folder, string into)> _pendingFolders = [];

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Go("");
    }

    internal void ShowListing(DirectoryListing listing)
    {
        if (IsDisposed || !IsHandleCreated) return;

        BeginInvoke(new MethodInvoker(() =>
        {
            // A folder is being walked, not looked at, as long as this answer is for one of them.
            if (_walking is { } walking
                && string.Equals(listing.Path, walking.folder, StringComparison.OrdinalIgnoreCase))
            {
                _walking = null;
                if (listing.IsOk)
                {
                    foreach (var entry in listing.Entries)
                        Enqueue(entry, walking.folder, walking.into);
                }
                else
                {
                    SetStatus(walking.folder + ": " + listing.Message, isError: true);
                }
                StartNext();
                return;
            }

            if (!listing.IsOk)
            {
                SetStatus(listing.Message, isError: true);
                UpdateButtons();
                return;
            }

            _path = listing.Path;
            _where.Text = _path.Length > 0 ? _path : "This computer";

            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in listing.Entries)
            {
                var item = new ListViewItem(entry.Name, ShellIcons.IndexFor(entry.Name, entry.IsDirectory))
                {
                    Tag = entry,
                };
                item.SubItems.Add(entry.IsDirectory ? "" : Describe(entry.Size));
                item.SubItems.Add(entry.ModifiedUtc == default ? "" : entry.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                _list.Items.Add(item);
            }
            _list.EndUpdate();

            SetStatus(listing.Message.Length > 0 ? listing.Message : $"{listing.Entries.Count} item(s)");
            UpdateButtons();
        }));
    }

    private void Go(string path)
    {
        SetStatus("Reading...");
        _session.RequestDirectory(path ?? "");
    }

    private void Up_Click(object? sender, EventArgs e) => Go(RemoteFileSystem.Parent(_path));
    private void Refresh_Click(object? sender, EventArgs e) => Go(_path);
    private void List_DoubleClick(object? sender, EventArgs e) => Open();
    private void List_SelectedIndexChanged(object? sender, EventArgs e) => UpdateButtons();

    private void Open()
    {
        if (_list.SelectedItems.Count != 1 || _list.SelectedItems[0].Tag is not RemoteEntry entry) return;

        if (entry.IsDirectory)
            Go(RemoteFileSystem.Combine(_path, entry.Name));
        else
            Download();
    }

    /// <summary>
    /// Everything selected, in the order it appears.
    /// </summary>
    private List<RemoteEntry> Selected()
    {
        var result = new List<RemoteEntry>(_list.SelectedItems.Count);
        foreach (ListViewItem item in _list.SelectedItems)
            if (item.Tag is RemoteEntry entry) result.Add(entry);
        return result;
    }

    private void Download_Click(object? sender, EventArgs e) => Download();

    /// <summary>
    /// One ordinary file asks where to put it and copies straight over, which is what most copies
    /// are. Anything else -- several items, or a folder -- asks for the one folder to put it in and
    /// then copies all of it, which is the same single folder dialog either way.
    /// </summary>
    private void Download()
    {
        var selected = Selected();
        if (selected.Count == 0) return;

        if (selected.Count == 1 && !selected[0].IsDirectory)
        {
            DownloadOne(selected[0]);
            return;
        }

        using var folder = new FolderBrowserDialog
        {
            Description = "Where should these be copied to?",
        };
        if (folder.ShowDialog(this) != DialogResult.OK) return;

        foreach (var entry in selected)
            Enqueue(entry, remoteFolder: _path, localFolder: folder.SelectedPath);

        StartNext();
    }

    private void DownloadOne(RemoteEntry entry)
    {
        using var save = new SaveFileDialog
        {
            FileName = entry.Name,
            Title = "Save the remote file as",
            OverwritePrompt = true,
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;

        var remote = RemoteFileSystem.Combine(_path, entry.Name);
        if (remote.Length == 0) return;

        _queue.Enqueue(new PendingCopy(remote, save.FileName, entry.Name));
        StartNext();
    }

    /// <summary>
    /// Adds one entry to whatever remains to be copied. A file takes the folder it ends up in; a
    /// folder is remembered and walked when its turn comes, because only the host knows what is in
    /// it.
    /// </summary>
    private void Enqueue(RemoteEntry entry, string remoteFolder, string localFolder)
    {
        var remote = RemoteFileSystem.Combine(remoteFolder, entry.Name);
        if (remote.Length == 0) return;

        if (entry.IsDirectory)
            _pendingFolders.Enqueue((remote, Path.Combine(localFolder, Safe(entry.Name))));
        else
            _queue.Enqueue(new PendingCopy(remote, Path.Combine(localFolder, Safe(entry.Name)), entry.Name));
    }

    private static string Safe(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name.Length > 0 ? name : "file";
    }

    /// <summary>
    /// Starts the next copy if nothing is on the wire and no folder's listing is awaited. Called when
    /// one finishes, when one is added, and when a walked folder's listing has been queued.
    /// </summary>
    private void StartNext()
    {
        if (_current is not null || _walking is not null) return;

        if (_queue.Count == 0)
        {
            // A folder still to be walked will fill the queue; ask for it now so there is no gap.
            if (_pendingFolders.Count > 0)
            {
                _walking = _pendingFolders.Dequeue();
                // The destination has to exist before files are written into it, and a folder that
                // holds nothing else still has to get made.
                try { Directory.CreateDirectory(_walking.Value.into); }
                catch (Exception ex)
                {
                    SetStatus("Cannot write to that folder: " + ex.Message, isError: true);
                    _queue.Clear();
                    _pendingFolders.Clear();
                    _walking = null;
                    return;
                }
                _session.RequestDirectory(_walking.Value.folder);
                SetStatus("Reading " + _walking.Value.folder + "...");
                return;
            }

            _cancel.Enabled = false;
            UpdateButtons();
            return;
        }

        var next = _queue.Dequeue();
        try
        {
            var folder = Path.GetDirectoryName(next.SaveAs);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            SetStatus("Cannot write to that folder: " + ex.Message, isError: true);
            _queue.Clear();
            _pendingFolders.Clear();
            return;
        }

        if (!_session.RequestFile(next.RemotePath, next.SaveAs, true))
        {
            SetStatus("Could not ask for " + next.Name + ".", isError: true);
            _queue.Clear();
            _pendingFolders.Clear();
            _cancel.Enabled = false;
            UpdateButtons();
            return;
        }

        _current = next;
        _cancel.Enabled = true;
        UpdateButtons();
        SetStatus(_queue.Count > 0 || _pendingFolders.Count > 0
            ? $"Copying {next.Name} ({_queue.Count + _pendingFolders.Count} to go)..."
            : "Copying " + next.Name + "...");
    }

    private void Cancel_Click(object? sender, EventArgs e) => CancelEverything();

    /// <summary>
    /// Drops everything still waiting and asks the session to stop the copy that is on the wire.
    /// </summary>
    private void CancelEverything()
    {
        _queue.Clear();
        _pendingFolders.Clear();
        _walking = null;
        _session.CancelFile();
        SetStatus("Cancelling...");
    }

    private void Upload_Click(object? sender, EventArgs e) => Upload();

    private void Upload()
    {
        using var picker = new OpenFileDialog { Title = "Send these to the remote computer", Multiselect = true };
        if (picker.ShowDialog(this) != DialogResult.OK) return;

        // Into the folder we are looking at, so what is sent lands where the person sent it rather
        // than wherever the host last happened to look.
        _session.SetUploadFolder(_path);

        _session.SendFiles(picker.FileNames);
        SetStatus(_path.Length > 0
            ? $"Sending {picker.FileNames.Length} file(s) to {_path}..."
            : $"Sending {picker.FileNames.Length} file(s)...");
    }

    private void NewFolder_Click(object? sender, EventArgs e) => CreateFolder();
    private void Rename_Click(object? sender, EventArgs e) => Rename();
    private void Delete_Click(object? sender, EventArgs e) => Delete();

    private void CreateFolder()
    {
        var name = Ask("New folder", "Name for the new folder:", "New folder");
        if (name.Length == 0) return;

        _session.RequestFileAction(FileAction.CreateFolder, _path, name);
    }

    private void Rename()
    {
        var selected = Selected();
        if (selected.Count != 1) return;

        var name = Ask("Rename", "New name for " + selected[0].Name + ":", selected[0].Name);
        if (name.Length == 0 || name == selected[0].Name) return;

        _session.RequestFileAction(FileAction.Rename, RemoteFileSystem.Combine(_path, selected[0].Name), name);
    }

    private void Delete()
    {
        var selected = Selected();
        if (selected.Count == 0) return;

        // Everything named, so nothing gets removed that was not in the list.
        var names = new System.Text.StringBuilder();
        foreach (var entry in selected)
            names.AppendLine("    " + entry.Name + (entry.IsDirectory ? "  (folder, with everything in it)" : ""));

        var answer = MessageBox.Show(
            $"Delete this from the remote computer?\n\n{names}\nThis cannot be undone from here, and the person using that computer will be told about it when the session ends.",
            "Delete",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (answer != DialogResult.Yes) return;

        foreach (var entry in selected)
            _session.RequestFileAction(FileAction.Delete, RemoteFileSystem.Combine(_path, entry.Name), "");
    }

    /// <summary>
    /// The host reports the path where it put things, so a successful action shows that folder;
    /// otherwise the current folder is read again.
    /// </summary>
    internal void ShowActionResult(FileActionResult result)
    {
        if (IsDisposed || !IsHandleCreated) return;

        BeginInvoke(new MethodInvoker(() =>
        {
            SetStatus(result.Message, isError: !result.Ok);
            if (result.Ok && result.Path.Length > 0)
                Go(result.Path);
            else if (result.Ok)
                Go(_path);
        }));
    }

    /// <summary>
    /// A small form rather than InputBox, with the current text already selected to be typed over.
    /// </summary>
    private string Ask(string title, string question, string initial)
    {
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(420, 120),
        };
        var label = new Label { Text = question, AutoSize = true, Location = new Point(12, 14) };
        var box = new TextBox { Text = initial, Location = new Point(12, 40), Width = 396 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 76), Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 76), Width = 75 };
        dialog.Controls.AddRange([label, box, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;

        box.SelectAll();
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : "";
    }

    internal void ShowTransferStarted(string name, long size)
    {
        if (IsDisposed || !IsHandleCreated) return;

        BeginInvoke(new MethodInvoker(() =>
        {
            _progress.Visible = true;
            _progress.Style = size > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            _progress.Value = 0;
            SetStatus($"Copying {name} ({Describe(size)})...");
        }));
    }

    internal void ShowTransferProgress(long received, long total)
    {
        if (IsDisposed || !IsHandleCreated || total <= 0) return;

        BeginInvoke(new MethodInvoker(() =>
        {
            _progress.Value = (int)Math.Clamp(received * 100 / total, 0, 100);
        }));
    }

    internal void ShowTransferFinished(bool ok, string detail, long received)
    {
        if (IsDisposed || !IsHandleCreated) return;

        BeginInvoke(new MethodInvoker(() =>
        {
            _progress.Visible = false;
            _current = null;

            if (!ok)
            {
                _queue.Clear();
                _pendingFolders.Clear();
                _walking = null;
                _cancel.Enabled = false;
                UpdateButtons();
                SetStatus("The copy did not finish: " + detail, isError: true);
                return;
            }

            SetStatus("Saved " + Describe(received) + " to " + detail);

            // Carry on with what is left of the selection.
            StartNext();
        }));
    }

    private void UpdateButtons()
    {
        var selected = _list.SelectedItems.Count;
        var copying = _current is not null;
        var haveWhere = _path.Length > 0;

        var canManage = _session.CanManageHostFiles && haveWhere && !copying;
        _download.Enabled = selected > 0 && !copying;
        _upload.Enabled = _session.CanManageHostFiles && haveWhere && !copying;
        _newFolder.Enabled = canManage;
        _rename.Enabled = canManage && selected == 1;
        _delete.Enabled = canManage && selected > 0;
        _up.Enabled = haveWhere;
    }

    private void SetStatus(string message, bool isError = false)
    {
        _status.ForeColor = isError ? Color.Firebrick : ElraVel.UI.ModernUi.Ink;
        _status.Text = message;
    }

    private static string Describe(long bytes) => bytes switch
    {
        < 0 => "",
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1048576.0:F1} MB",
        _ => $"{bytes / 1073741824.0:F1} GB",
    };

    private readonly record struct PendingCopy(string RemotePath, string SaveAs, string Name);
}
