using System.IO;

namespace ElraVel.Engine;

/// <summary>
/// Paths on the other computer, and the host's side of browsing and changing its files. The viewer may run
/// on a different system from the host, so a path's own separator decides how it is taken apart: one that
/// starts with "/" is a Unix path, anything else a Windows one. "" is the top: the list of drives on
/// Windows, the home folder (or "/") elsewhere.
/// </summary>
public static class RemoteFileSystem
{
    private static readonly char[] Separators = { '/', '\\' };

    private static bool IsWindows => Path.DirectorySeparatorChar == '\\';

    /// <summary>The folder above <paramref name="path"/>; "" above a drive or "/".</summary>
    public static string Parent(string path)
    {
        var trimmed = (path ?? "").TrimEnd(Separators);
        if (trimmed.Length == 0 || trimmed.EndsWith(":"))
            return "";
        var cut = trimmed.LastIndexOfAny(Separators);
        if (cut < 0)
            return "";
        var head = trimmed.Substring(0, cut);
        if (head.Length == 0)
            return "/";
        return head.EndsWith(":") ? head + "\\" : head;
    }

    /// <summary>
    /// <paramref name="name"/> inside <paramref name="folder"/>; "" when the name is not one plain name. At the
    /// top the names are drives (or "/"), taken as they are.
    /// </summary>
    public static string Combine(string folder, string name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        if (string.IsNullOrEmpty(folder))
            return name;
        if (name == "." || name == ".." || name.IndexOfAny(Separators) >= 0)
            return "";
        var separator = folder.StartsWith("/") ? '/' : '\\';
        return folder[folder.Length - 1] == separator ? folder + name : folder + separator + name;
    }

    /// <summary>What is in <paramref name="path"/>, folders first; the listing carries the path it answers.</summary>
    public static DirectoryListing List(string path)
    {
        path ??= "";
        try
        {
            if (path.Length == 0 && IsWindows)
                return new DirectoryListing("", true, "", DriveInfo.GetDrives()
                    .Where(drive => drive.IsReady)
                    .Select(drive => new RemoteEntry(drive.Name, true, 0, default))
                    .ToList());
            if (path.Length == 0)
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                path = Directory.Exists(home) ? home : "/";
            }
            var entries = new DirectoryInfo(path).EnumerateFileSystemInfos()
                .Select(info => info is FileInfo file
                    ? new RemoteEntry(file.Name, false, file.Length, file.LastWriteTimeUtc)
                    : new RemoteEntry(info.Name, true, 0, info.LastWriteTimeUtc))
                .OrderBy(entry => !entry.IsDirectory)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new DirectoryListing(path, true, "", entries);
        }
        catch (Exception ex)
        {
            return new DirectoryListing(path, false, ex.Message, Array.Empty<RemoteEntry>());
        }
    }

    /// <summary>
    /// Opens a file to send, positioned at <paramref name="offset"/> to resume a copy; at the start when the
    /// offset is not inside the file. The stream's position is where the copy resumes.
    /// </summary>
    public static FileStream OpenForFetch(string path, long offset)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = offset > 0 && offset <= stream.Length ? offset : 0;
        return stream;
    }

    /// <summary>
    /// Carries out a file action: create folder <paramref name="argument"/> in <paramref name="path"/>, rename
    /// <paramref name="path"/> to <paramref name="argument"/>, or delete <paramref name="path"/> with
    /// everything in it. A success names the folder to show next.
    /// </summary>
    public static FileActionResult Apply(FileAction action, string path, string argument)
    {
        // The folder the action happens in. The top and the drives themselves are not changed from here.
        var folder = action == FileAction.CreateFolder ? path ?? "" : Parent(path);
        if (folder.Length == 0)
            return new FileActionResult(false, "Drives and the top folder cannot be changed from here.", "");
        try
        {
            switch (action)
            {
                case FileAction.CreateFolder:
                case FileAction.Rename:
                    var target = Combine(folder, argument);
                    if (target.Length == 0)
                        return new FileActionResult(false, $"\"{argument}\" cannot be used as a name.", "");
                    if (action == FileAction.CreateFolder)
                        Directory.CreateDirectory(target);
                    else if (Directory.Exists(path))
                        Directory.Move(path, target);
                    else
                        File.Move(path, target);
                    return new FileActionResult(true, (action == FileAction.Rename ? "Renamed to " : "Created ") + target, folder);
                default:
                    if (Directory.Exists(path))
                        Directory.Delete(path, recursive: true);
                    else
                        File.Delete(path);
                    return new FileActionResult(true, "Deleted " + path, folder);
            }
        }
        catch (Exception ex)
        {
            return new FileActionResult(false, ex.Message, "");
        }
    }
}
