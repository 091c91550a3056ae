using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using ElraVel.Engine;
using ElraVel.Engine.Input;
using MouseAction = ElraVel.Engine.Input.InputSimulator.MouseAction;

namespace ElraVel.Services;

/// <summary>
/// One admitted session, the host's half of what RemoteViewerForm speaks: acts on what the viewer
/// sends, and streams the chosen monitor as JPEG tiles, sending again only the tiles that changed.
/// A chat-only session carries chat and nothing else. It ends when the viewer goes, when it is
/// told to, or when nobody has used it for the idle limit.
/// </summary>
public sealed class IncomingSession
{
    private const int TileSide = 64;
    private const int ChunkBytes = 65536;
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);

    // Monitor power through a broadcast WM_SYSCOMMAND, as the "Blank screen" option asks.
    private const int Broadcast = 0xFFFF, SysCommand = 0x0112, MonitorPower = 0xF170, MonitorOff = 2, MonitorOn = -1;
    private const MouseAction Presses = MouseAction.LeftDown | MouseAction.RightDown | MouseAction.MiddleDown
        | MouseAction.X1Down | MouseAction.X2Down;

    private readonly Stream _stream;
    private readonly object _writeLock = new();
    private readonly IdleTimeout _idle;
    private readonly CancellationTokenSource _ended = new();

    // The picture: set by the viewer's commands, used by the screen thread.
    private volatile int _quality = 90;
    private volatile int _scale = 100;
    private volatile int _monitor;
    private volatile bool _fullFrame = true;
    private Size _frameSize;
    private byte[]? _previous;
    private (Point Position, bool Visible)? _cursor;

    // Options, set and undone on the reading thread, since only the thread that blocked input may unblock it.
    private bool _inputBlocked;
    private bool _screenBlank;

    private FileStream? _upload;
    private string _uploadPath = "";
    private long _uploadSize;
    private CancellationTokenSource? _fetch;

    public IncomingSession(Stream stream, SessionAudit audit, bool chatOnly, TimeSpan idleLimit)
    {
        _stream = stream;
        Audit = audit;
        ChatOnly = chatOnly;
        _idle = new IdleTimeout(idleLimit);
        var screens = Screen.AllScreens;
        _monitor = Math.Max(0, Array.FindIndex(screens, screen => screen.Primary));
        _frameSize = screens[_monitor].Bounds.Size;
    }

    public SessionAudit Audit { get; }

    public bool ChatOnly { get; }

    /// <summary>A chat line from the viewer, raised on the reading thread.</summary>
    public event Action<string>? ChatReceived;

    /// <summary>The viewer's clipboard text, raised on the reading thread.</summary>
    public event Action<string>? ClipboardReceived;

    /// <summary>
    /// Raised once as the session ends, before its connection closes, so that what has to change
    /// before the viewer could come straight back in changes first.
    /// </summary>
    public event Action? Ending;

    /// <summary>Serves the session until it ends; the audit then has its end.</summary>
    public void Run()
    {
        var screen = new Thread(Pump) { IsBackground = true, Name = "ElraVel session screen" };
        if (!ChatOnly)
            SendMonitors();
        screen.Start();
        Read();
        End(SessionEndReason.Disconnected);
        screen.Join();
        _fetch?.Cancel();
        DropUpload();
        Audit.EndedUtc = DateTime.UtcNow;
    }

    /// <summary>Ends the session; the first reason given is the one recorded.</summary>
    public void End(SessionEndReason reason)
    {
        lock (_ended)
        {
            if (_ended.IsCancellationRequested) return;
            Audit.EndReason = reason;
            _ended.Cancel();
        }
        Ending?.Invoke();
        try { _stream.Dispose(); } catch (Exception ex) { Log.Debug(ex, "Closing the session stream failed."); }
    }

    /// <summary>Sends a line typed here, signed with this user's name as the viewer signs its own.</summary>
    public bool SendChat(string text)
    {
        var line = "[" + Environment.UserName + "]: " + text;
        return Encoding.UTF8.GetByteCount(line) <= 8192 && Send(w => { w.Write((byte)1); WriteText(w, line); }); // CMD_CHAT_PUBLIC
    }

    public void SendClipboard(string text)
    {
        if (!ChatOnly && Encoding.UTF8.GetByteCount(text) <= 1048576)
            Send(w => { w.Write((byte)14); WriteText(w, text); }); // host clipboard
    }

    /// <summary>[length:4][UTF-8 bytes]</summary>
    internal static void WriteText(BinaryWriter writer, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private void Read()
    {
        var reader = new BinaryReader(_stream, Encoding.UTF8);
        try
        {
            while (!_ended.IsCancellationRequested)
            {
                byte command = reader.ReadByte();
                _idle.Touch();
                Handle(command, reader);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or AggregateException || _ended.IsCancellationRequested)
        {
            End(SessionEndReason.Disconnected);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Ending the session with {Viewer}: it sent something this host cannot read.", Audit.ViewerName);
            End(SessionEndReason.Error);
        }
        finally
        {
            if (_inputBlocked) SetOption(1, false);
            if (_screenBlank) SetOption(2, false);
        }
    }

    /// <summary>
    /// One command from the viewer. Everything is read in full, so the stream stays in step, but
    /// a chat-only session acts on chat alone.
    /// </summary>
    private void Handle(byte command, BinaryReader reader)
    {
        bool control = !ChatOnly;
        switch (command)
        {
            case 3: // CMD_CONFIG: [setting:1][value:4]
                byte setting = reader.ReadByte();
                int value = reader.ReadInt32();
                if (setting == 1 && value is >= 1 and <= 100) _quality = value;
                else if (setting == 2 && FrameScaler.AllowedPercentages.Contains(value)) _scale = value;
                _fullFrame = true;
                break;
            case 5: // CMD_CLIPBOARD
                string clipboard = ProtocolReader.ReadText(reader, 1048576, "viewer clipboard");
                if (control) ClipboardReceived?.Invoke(clipboard);
                break;
            case 6: // CMD_FILE_BEGIN: [name][size:8][folder]
                string name = ProtocolReader.ReadText(reader, FrameProtocol.MaxNameBytes, "file name");
                long size = reader.ReadInt64();
                string folder = ProtocolReader.ReadText(reader, FrameProtocol.MaxPathBytes, "upload folder");
                if (control) BeginUpload(name, size, folder);
                break;
            case 7: // CMD_FILE_CHUNK
                byte[] chunk = ProtocolReader.ReadBlob(reader, 1048576, "file chunk");
                if (control) ReceiveChunk(chunk);
                break;
            case 8: // Ctrl+Alt+Del
                if (control) InputSimulator.CtrlAltDel();
                break;
            case 9: // CMD_CHAT
                ChatReceived?.Invoke(ProtocolReader.ReadText(reader, 8192, "viewer chat"));
                break;
            case 11: // CMD_KEY_SPECIAL: [virtual key:2][reserved:2][flags:1]
                int key = reader.ReadUInt16();
                reader.ReadUInt16();
                var flags = (RemoteProtocol.KeyFlags)reader.ReadByte();
                if (!control) break;
                InputSimulator.Key(key, flags);
                if (!flags.HasFlag(RemoteProtocol.KeyFlags.Up)) Audit.KeystrokeCount++;
                break;
            case 12: // CMD_TEXT_INPUT
                string text = ProtocolReader.ReadText(reader, 4096, "typed text");
                if (!control) break;
                InputSimulator.Text(text);
                Audit.KeystrokeCount += text.Length;
                break;
            case 13: // CMD_OPTION: [option:1][enabled:4]
                byte option = reader.ReadByte();
                bool enabled = reader.ReadInt32() != 0;
                if (control) SetOption(option, enabled);
                break;
            case 14: // CMD_SELECT_MONITOR
                int monitor = reader.ReadInt32();
                if (control && monitor >= 0 && monitor < Screen.AllScreens.Length)
                {
                    _monitor = monitor;
                    _fullFrame = true;
                    SendMonitors();
                }
                break;
            case 15: // mouse in frame coordinates: [x:4][y:4][action:4][wheel:4][horizontal wheel:4]
                var at = new Point(reader.ReadInt32(), reader.ReadInt32());
                var action = (MouseAction)reader.ReadInt32();
                int wheel = reader.ReadInt32(), horizontalWheel = reader.ReadInt32();
                if (!control) break;
                InputSimulator.Mouse(action.HasFlag(MouseAction.HasPosition) ? ToDesktop(at) : null, action, wheel, horizontalWheel);
                for (int presses = (int)(action & Presses); presses != 0; presses &= presses - 1)
                    Audit.ClickCount++;
                break;
            case 16: // CMD_DIR_LIST_REQUEST
                string listed = ProtocolReader.ReadText(reader, FrameProtocol.MaxPathBytes, "listing path");
                if (control) Send(w => FrameProtocol.WriteDirectory(w, RemoteFileSystem.List(listed)));
                break;
            case 17: // CMD_FILE_FETCH_REQUEST: [path][resume at:8]
                string fetched = ProtocolReader.ReadText(reader, FrameProtocol.MaxPathBytes, "fetch path");
                long resumeAt = reader.ReadInt64();
                if (control) StartFetch(fetched, resumeAt);
                break;
            case 18: // CMD_FILE_CANCEL: stops the fetch on the wire
                _fetch?.Cancel();
                break;
            case 19: // file action
                var (fileAction, path, argument) = FrameProtocol.ReadFileAction(reader);
                if (!control) break;
                var result = RemoteFileSystem.Apply(fileAction, path, argument);
                if (result.Ok && fileAction == FileAction.Delete) Audit.ItemDeleted(Path.GetFileName(path));
                Send(w => FrameProtocol.WriteFileActionResult(w, result));
                break;
            default:
                throw new InvalidDataException($"unknown command {command}");
        }
    }

    /// <summary>A point in the frame that was sent, as 0..65535 across the whole desktop.</summary>
    private Point ToDesktop(Point frame)
    {
        var bounds = Screen.AllScreens[Math.Min(_monitor, Screen.AllScreens.Length - 1)].Bounds;
        var desktop = SystemInformation.VirtualScreen;
        int x = bounds.X + frame.X * bounds.Width / Math.Max(1, _frameSize.Width);
        int y = bounds.Y + frame.Y * bounds.Height / Math.Max(1, _frameSize.Height);
        return new Point(
            Math.Max(0, Math.Min(65535, (x - desktop.X) * 65535 / Math.Max(1, desktop.Width - 1))),
            Math.Max(0, Math.Min(65535, (y - desktop.Y) * 65535 / Math.Max(1, desktop.Height - 1))));
    }

    /// <summary>1: block the keyboard and mouse here; 2: switch the monitor off.</summary>
    private void SetOption(byte option, bool enabled)
    {
        try
        {
            if (option == 1)
            {
                if (!BlockInput(enabled))
                {
                    Log.Warning("Windows did not {Change} the keyboard and mouse here (error {Error}).",
                        enabled ? "block" : "release", Marshal.GetLastWin32Error());
                    return;
                }
                _inputBlocked = enabled;
            }
            else if (option == 2)
            {
                SendMessage((IntPtr)Broadcast, SysCommand, MonitorPower, enabled ? MonitorOff : MonitorOn);
                _screenBlank = enabled;
            }
            Log.Information("Session option {Option} is now {State}.", option, enabled ? "on" : "off");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warning(ex, "This computer cannot set the session option {Option}.", option);
        }
    }

    private void BeginUpload(string name, long size, string folder)
    {
        DropUpload();
        if (folder.Length == 0)
            folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string path = RemoteFileSystem.Combine(folder, name);
        try
        {
            if (path.Length == 0) throw new IOException($"\"{name}\" is not a file name.");
            Directory.CreateDirectory(folder);
            _upload = new FileStream(path, FileMode.Create, FileAccess.Write);
            _uploadPath = path;
            _uploadSize = size;
            if (size == 0) FinishUpload();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cannot receive {Name} into {Folder}; its data is dropped.", name, folder);
        }
    }

    private void ReceiveChunk(byte[] chunk)
    {
        if (_upload == null) return;
        try
        {
            _upload.Write(chunk, 0, chunk.Length);
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "Could not write {Path}.", _uploadPath);
            DropUpload();
            return;
        }
        if (_upload.Length >= _uploadSize) FinishUpload();
    }

    private void FinishUpload()
    {
        _upload!.Dispose();
        _upload = null;
        Audit.FileReceived(Path.GetFileName(_uploadPath), _uploadSize);
        Log.Information("Received {Path} ({Size} bytes) from {Viewer}.", _uploadPath, _uploadSize, Audit.ViewerName);
    }

    /// <summary>A file the viewer stopped sending is not left behind half written.</summary>
    private void DropUpload()
    {
        if (_upload == null) return;
        _upload.Dispose();
        _upload = null;
        try { File.Delete(_uploadPath); } catch (Exception ex) { Log.Debug(ex, "Could not remove {Path}.", _uploadPath); }
        Log.Information("The transfer of {Path} was not completed; removed it.", _uploadPath);
    }

    /// <summary>One fetch at a time, sent off the reading thread so a cancel can still arrive.</summary>
    private void StartFetch(string path, long resumeAt)
    {
        _fetch?.Cancel();
        var cancel = _fetch = new CancellationTokenSource();
        Task.Run(() => Fetch(path, resumeAt, cancel.Token));
    }

    private void Fetch(string path, long resumeAt, CancellationToken cancel)
    {
        string failure = "";
        try
        {
            using var file = RemoteFileSystem.OpenForFetch(path, resumeAt);
            // begins (17): [name][size:8][resumed at:8]; chunks (18): [length:4][data]
            if (!Send(w => { w.Write((byte)17); WriteText(w, Path.GetFileName(path)); w.Write(file.Length); w.Write(file.Position); }))
                return;
            var buffer = new byte[ChunkBytes];
            int read;
            while (failure.Length == 0 && (read = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cancel.IsCancellationRequested) failure = "Cancelled.";
                else if (!Send(w => { w.Write((byte)18); w.Write(read); w.Write(buffer, 0, read); })) return;
            }
        }
        catch (Exception ex)
        {
            failure = ex.Message;
        }
        // ends (19): [ok:1][message]
        Send(w => { w.Write((byte)19); w.Write(failure.Length == 0); WriteText(w, failure); });
    }

    private void SendMonitors()
    {
        var monitors = Screen.AllScreens.Select((screen, index) => new MonitorInfo(index,
            $"Monitor {index + 1} ({screen.Bounds.Width}x{screen.Bounds.Height}{(screen.Primary ? ", primary" : "")})")).ToList();
        Send(w => FrameProtocol.WriteMonitors(w, monitors, _monitor));
    }

    /// <summary>The screen thread: the picture and the pointer, and the idle check.</summary>
    private void Pump()
    {
        while (!_ended.IsCancellationRequested)
        {
            if (_idle.IsExpired(DateTime.UtcNow))
            {
                Log.Information("The session with {Viewer} was idle for {Limit}; ending it.", Audit.ViewerName, _idle.Limit);
                End(SessionEndReason.IdleTimeout);
                return;
            }
            if (!ChatOnly)
            {
                try
                {
                    var bounds = Screen.AllScreens[Math.Min(_monitor, Screen.AllScreens.Length - 1)].Bounds;
                    SendScreen(bounds);
                    SendCursor(bounds);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Could not capture the screen this time.");
                }
            }
            _ended.Token.WaitHandle.WaitOne(FrameInterval);
        }
    }

    private void SendScreen(Rectangle bounds)
    {
        using var shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graph = Graphics.FromImage(shot))
            graph.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        var frame = FrameScaler.Scale(shot, _scale);
        try
        {
            if (_fullFrame)
            {
                _fullFrame = false;
                _previous = null;
            }
            if (frame.Size != _frameSize)
            {
                // resize (11): [width:4][height:4]; the viewer starts its picture over
                _frameSize = frame.Size;
                _previous = null;
                Send(w => { w.Write((byte)11); w.Write(frame.Width); w.Write(frame.Height); });
            }

            var locked = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[locked.Stride * locked.Height];
            Marshal.Copy(locked.Scan0, pixels, 0, pixels.Length);
            frame.UnlockBits(locked);

            var changed = new List<Rectangle>();
            for (int top = 0; top < frame.Height; top += TileSide)
                for (int left = 0; left < frame.Width; left += TileSide)
                {
                    var tile = Rectangle.Intersect(new Rectangle(left, top, TileSide, TileSide), new Rectangle(Point.Empty, frame.Size));
                    if (_previous == null || Differs(pixels, _previous, locked.Stride, tile))
                        changed.Add(tile);
                }
            _previous = pixels;

            if (changed.Count > 0)
            {
                int quality = _quality;
                var tiles = changed.Select(tile => (tile, FrameProtocol.EncodeTile(frame, tile, quality))).ToList();
                Send(w => FrameProtocol.WriteTiled(w, tiles));
            }
        }
        finally
        {
            if (!ReferenceEquals(frame, shot)) frame.Dispose();
        }
    }

    private static bool Differs(byte[] pixels, byte[] previous, int stride, Rectangle tile)
    {
        for (int y = tile.Top; y < tile.Bottom; y++)
        {
            int start = y * stride + tile.Left * 4;
            if (!pixels.AsSpan(start, tile.Width * 4).SequenceEqual(previous.AsSpan(start, tile.Width * 4)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The pointer in frame coordinates, sent when it moves. The first message carries the shape
    /// of the standard arrow, where this system can draw it.
    /// </summary>
    private void SendCursor(Rectangle bounds)
    {
        var at = Cursor.Position;
        bool visible = bounds.Contains(at);
        var position = visible
            ? new Point((at.X - bounds.X) * _frameSize.Width / bounds.Width, (at.Y - bounds.Y) * _frameSize.Height / bounds.Height)
            : Point.Empty;
        if (_cursor == (position, visible)) return;

        byte[] shape = Array.Empty<byte>();
        var arrow = Cursors.Default;
        if (_cursor == null && !arrow.Size.IsEmpty)
        {
            using var image = new Bitmap(arrow.Size.Width, arrow.Size.Height);
            using (var graph = Graphics.FromImage(image))
                arrow.Draw(graph, new Rectangle(Point.Empty, arrow.Size));
            using var png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            shape = png.ToArray();
        }
        _cursor = (position, visible);
        Send(w => FrameProtocol.WriteCursor(w, position, visible, shape, arrow.HotSpot));
    }

    /// <summary>
    /// Writes one whole message under the lock, so messages from the screen thread, the reading
    /// thread, a fetch and the windows here never interleave. False once the viewer is gone.
    /// </summary>
    private bool Send(Action<BinaryWriter> write)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, leaveOpen: true))
            write(writer);
        try
        {
            lock (_writeLock)
            {
                _stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                _stream.Flush();
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not write to {Viewer}.", Audit.ViewerName);
            End(SessionEndReason.Disconnected);
            return false;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BlockInput([MarshalAs(UnmanagedType.Bool)] bool block);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
