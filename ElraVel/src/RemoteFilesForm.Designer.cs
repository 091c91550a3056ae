namespace ElraVel;

public sealed partial class RemoteFilesForm
{
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _list = new System.Windows.Forms.ListView();
        _columnName = new System.Windows.Forms.ColumnHeader();
        _columnSize = new System.Windows.Forms.ColumnHeader();
        _columnModified = new System.Windows.Forms.ColumnHeader();
        _status = new System.Windows.Forms.Label();
        _progress = new System.Windows.Forms.ProgressBar();
        _bar = new System.Windows.Forms.ToolStrip();
        _up = new System.Windows.Forms.ToolStripButton();
        _refresh = new System.Windows.Forms.ToolStripButton();
        _firstSeparator = new System.Windows.Forms.ToolStripSeparator();
        _download = new System.Windows.Forms.ToolStripButton();
        _upload = new System.Windows.Forms.ToolStripButton();
        _cancel = new System.Windows.Forms.ToolStripButton();
        _secondSeparator = new System.Windows.Forms.ToolStripSeparator();
        _newFolder = new System.Windows.Forms.ToolStripButton();
        _rename = new System.Windows.Forms.ToolStripButton();
        _delete = new System.Windows.Forms.ToolStripButton();
        _thirdSeparator = new System.Windows.Forms.ToolStripSeparator();
        _where = new System.Windows.Forms.ToolStripLabel();
        _bar.SuspendLayout();
        SuspendLayout();
        //
        // _list
        //
        _list.Columns.AddRange(new[] { _columnName, _columnSize, _columnModified });
        _list.Dock = System.Windows.Forms.DockStyle.Fill;
        _list.FullRowSelect = true;
        _list.Location = new System.Drawing.Point(0, 25);
        _list.MultiSelect = true;
        _list.Name = "_list";
        _list.Size = new System.Drawing.Size(720, 403);
        _list.TabIndex = 0;
        _list.UseCompatibleStateImageBehavior = false;
        _list.View = System.Windows.Forms.View.Details;
        _list.DoubleClick += List_DoubleClick;
        _list.SelectedIndexChanged += List_SelectedIndexChanged;
        //
        // columns
        //
        _columnName.Text = "Name";
        _columnName.Width = 340;
        _columnSize.Text = "Size";
        _columnSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        _columnSize.Width = 110;
        _columnModified.Text = "Modified";
        _columnModified.Width = 180;
        //
        // _status
        //
        _status.Dock = System.Windows.Forms.DockStyle.Bottom;
        _status.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
        _status.Location = new System.Drawing.Point(0, 428);
        _status.Name = "_status";
        _status.Padding = new System.Windows.Forms.Padding(6, 4, 6, 0);
        _status.Size = new System.Drawing.Size(720, 26);
        _status.TabIndex = 1;
        //
        // _progress
        //
        _progress.Dock = System.Windows.Forms.DockStyle.Bottom;
        _progress.Location = new System.Drawing.Point(0, 454);
        _progress.Name = "_progress";
        _progress.Size = new System.Drawing.Size(720, 6);
        _progress.TabIndex = 2;
        _progress.Visible = false;
        //
        // _bar
        //
        _bar.BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
        _bar.ForeColor = System.Drawing.Color.FromArgb(11, 61, 32);
        _bar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
        _bar.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
        {
            _up, _refresh, _firstSeparator, _download, _upload, _cancel, _secondSeparator,
            _newFolder, _rename, _delete, _thirdSeparator, _where
        });
        _bar.Location = new System.Drawing.Point(0, 0);
        _bar.Name = "_bar";
        _bar.Size = new System.Drawing.Size(720, 25);
        _bar.TabIndex = 3;
        //
        // _up
        //
        _up.Name = "_up";
        _up.Text = "Up";
        _up.Click += Up_Click;
        _refresh.Name = "_refresh";
        _refresh.Text = "Refresh";
        _refresh.Click += Refresh_Click;
        _firstSeparator.Name = "_firstSeparator";
        _download.Name = "_download";
        _download.Text = "Copy to this computer";
        _download.Click += Download_Click;
        _upload.Name = "_upload";
        _upload.Text = "Send files here";
        _upload.Click += Upload_Click;
        _cancel.Enabled = false;
        _cancel.Name = "_cancel";
        _cancel.Text = "Cancel";
        _cancel.Click += Cancel_Click;
        _secondSeparator.Name = "_secondSeparator";
        _newFolder.Name = "_newFolder";
        _newFolder.Text = "New folder";
        _newFolder.Click += NewFolder_Click;
        _rename.Name = "_rename";
        _rename.Text = "Rename";
        _rename.Click += Rename_Click;
        _delete.Name = "_delete";
        _delete.Text = "Delete";
        _delete.Click += Delete_Click;
        _thirdSeparator.Name = "_thirdSeparator";
        _where.Name = "_where";
        //
        // form
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(720, 460);
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(_progress);
        Controls.Add(_bar);
        BackColor = System.Drawing.Color.FromArgb(243, 248, 245);
        MinimumSize = new System.Drawing.Size(480, 320);
        Name = "RemoteFilesForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Files on the remote computer";
        _bar.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    private System.ComponentModel.IContainer? components;

    private System.Windows.Forms.ListView _list = null!;
    private System.Windows.Forms.ColumnHeader _columnName = null!;
    private System.Windows.Forms.ColumnHeader _columnSize = null!;
    private System.Windows.Forms.ColumnHeader _columnModified = null!;
    private System.Windows.Forms.Label _status = null!;
    private System.Windows.Forms.ProgressBar _progress = null!;
    private System.Windows.Forms.ToolStrip _bar = null!;
    private System.Windows.Forms.ToolStripButton _up = null!;
    private System.Windows.Forms.ToolStripButton _refresh = null!;
    private System.Windows.Forms.ToolStripSeparator _firstSeparator = null!;
    private System.Windows.Forms.ToolStripButton _download = null!;
    private System.Windows.Forms.ToolStripButton _upload = null!;
    private System.Windows.Forms.ToolStripButton _cancel = null!;
    private System.Windows.Forms.ToolStripSeparator _secondSeparator = null!;
    private System.Windows.Forms.ToolStripButton _newFolder = null!;
    private System.Windows.Forms.ToolStripButton _rename = null!;
    private System.Windows.Forms.ToolStripButton _delete = null!;
    private System.Windows.Forms.ToolStripSeparator _thirdSeparator = null!;
    private System.Windows.Forms.ToolStripLabel _where = null!;
}
