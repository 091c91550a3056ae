using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ElraVel.Engine;

/// <summary>
/// The record of one incoming support session: who connected, for how long, how it ended and what they
/// did here. The session host fills it while the session runs; the gateway gets <see cref="ToAuditText"/>
/// and the person at this computer gets <see cref="Summarize"/> when it ends.
/// </summary>
public sealed class SessionAudit
{
    private readonly List<(string Name, long Bytes)> _files = new List<(string Name, long Bytes)>();
    private readonly List<string> _deleted = new List<string>();

    public string ViewerName { get; set; } = "";

    public string ViewerAddress { get; set; } = "";

    public bool ControlAllowed { get; set; }

    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? EndedUtc { get; set; }

    public SessionEndReason? EndReason { get; set; }

    public int FilesReceived => _files.Count;

    public long BytesReceived { get; private set; }

    public int KeystrokeCount { get; set; }

    public int ClickCount { get; set; }

    /// <summary>Files copied to or deleted from this computer are what the person here should not miss.</summary>
    public bool HasNotableEvents => _files.Count > 0 || _deleted.Count > 0;

    public void FileReceived(string name, long bytes)
    {
        _files.Add((name, bytes));
        BytesReceived += bytes;
    }

    public void ItemDeleted(string name) => _deleted.Add(name);

    /// <summary>The lines of the window shown to the person at this computer when the session ends.</summary>
    public IReadOnlyList<string> Summarize()
    {
        var lines = new List<string>();
        var minutes = (int)Math.Round(Duration.TotalMinutes);
        lines.Add(minutes < 1 ? Strings.Get("Summary_LessThanAMinute")
            : Strings.Get(minutes == 1 ? "Summary_Minute" : "Summary_Minutes", minutes));

        switch (EndReason)
        {
            case SessionEndReason.EndedByUser:
                lines.Add(Strings.Get("Summary_EndedByUser"));
                break;
            case SessionEndReason.IdleTimeout:
                lines.Add(Strings.Get("Summary_IdleTimeout"));
                break;
            case SessionEndReason.Error:
                lines.Add(Strings.Get("Summary_Error"));
                break;
        }

        if (_files.Count > 0)
            lines.Add(Strings.Get(_files.Count == 1 ? "Summary_File" : "Summary_Files", _files.Count, FormatSize(BytesReceived)));
        foreach (var file in _files)
            lines.Add("    " + file.Name + " (" + FormatSize(file.Bytes) + ")");
        if (_deleted.Count > 0)
            lines.Add(Strings.Get(_deleted.Count == 1 ? "Summary_DeletedItem" : "Summary_DeletedItems", _deleted.Count));
        foreach (var name in _deleted)
            lines.Add("    " + name);
        return lines;
    }

    /// <summary>The plain-text account of the session kept by the gateway.</summary>
    public string ToAuditText()
    {
        var text = new StringBuilder();
        var culture = CultureInfo.InvariantCulture;
        text.AppendLine("Viewer: " + ViewerName + " (" + ViewerAddress + ")");
        text.AppendLine("Started: " + StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", culture) + " UTC");
        text.AppendLine(EndedUtc is { } ended
            ? "Ended: " + ended.ToString("yyyy-MM-dd HH:mm:ss", culture) + " UTC (" + (EndReason ?? SessionEndReason.Disconnected) + ")"
            : "Ended: not recorded");
        text.AppendLine("Duration: " + ((int)Duration.TotalMinutes).ToString(culture) + " min " + Duration.Seconds.ToString(culture) + " s");
        text.AppendLine("Control: " + (ControlAllowed ? "allowed" : "view only"));
        text.AppendLine("Keystrokes: " + KeystrokeCount.ToString(culture) + ", clicks: " + ClickCount.ToString(culture));
        text.AppendLine("Files received: " + _files.Count.ToString(culture) + " (" + BytesReceived.ToString(culture) + " bytes)");
        foreach (var file in _files)
            text.AppendLine("  " + file.Name + " (" + file.Bytes.ToString(culture) + " bytes)");
        text.AppendLine("Deleted: " + _deleted.Count.ToString(culture));
        foreach (var name in _deleted)
            text.AppendLine("  " + name);
        return text.ToString().TrimEnd();
    }

    private TimeSpan Duration => (EndedUtc ?? DateTime.UtcNow) - StartedUtc;

    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return bytes + " bytes";
        if (bytes < 1024 * 1024)
            return Math.Round(bytes / 1024.0) + " KB";
        if (bytes < 1024L * 1024 * 1024)
            return (bytes / (1024.0 * 1024)).ToString("0.#") + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#") + " GB";
    }
}
