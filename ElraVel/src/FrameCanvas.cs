using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ElraVel.Engine.Video;
using Serilog;

namespace ElraVel;

/// <summary>
/// The viewer's screen: a back buffer the size of the remote screen, patched by arriving tiles.
/// Paint keeps its cheap, flicker-free shape: clear nothing, copy the buffer, draw the cursor over it.
/// </summary>
public sealed class FrameCanvas : Control
{
    private readonly object _sync = new();
    private Bitmap? _buffer;
    private Size _frameSize;
    /// <summary>Decoded NV12 frame straight off the decoder; reused between frames.</summary>
    private byte[] _nv12 = Array.Empty<byte>();
    private H264Decoder? _decoder;
    private Image? _cursorShape;
    private Point _cursorHotspot;
    private Point _cursorPosition;
    private bool _cursorVisible;

    // Opaque (no background erase) and double-buffered: every tile repaints its region.
    public FrameCanvas()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, true);
        BackColor = Color.Black;
        TabStop = false;
    }

    [DefaultValue(FrameFit.Fit)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public FrameFit Fit { get; set; }

    /// <summary>The remote screen in pixels; empty until the first frame announces it.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Size FrameSize
    {
        get { lock (_sync) return _frameSize; }
    }

    /// <summary>True once a frame has arrived. Lets the form tell "connecting" from "connected, idle".</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HasContent
    {
        get { lock (_sync) return _buffer is not null; }
    }

    /// <summary>Starts a session: forgets the old screen and opens a black buffer of <paramref name="frameSize"/>.</summary>
    public void Reset(Size frameSize)
    {
        lock (_sync)
        {
            _buffer?.Dispose();
            _buffer = null;
            _frameSize = frameSize;
        }
        if (IsHandleCreated)
            BeginInvoke(() => Invalidate());
    }

    /// <summary>
    /// Patches the buffer with decoded tiles: bytes -> image -> one DrawImage each. A bad tile is logged
    /// and skipped; losing one square for a frame is harmless, so a session never dies on one.
    /// </summary>
    public void ApplyTiles(IReadOnlyList<(Rectangle Bounds, byte[] Bytes)> tiles)
    {
        if (tiles.Count == 0)
            return;
        var changed = Rectangle.Empty;

        lock (_sync)
        {
            if (_frameSize.Width <= 0 || _frameSize.Height <= 0)
                return;
            _buffer ??= NewBuffer(_frameSize);

            using var graph = Graphics.FromImage(_buffer);
            graph.CompositingMode = CompositingMode.SourceCopy; // a tile replaces its pixels, alpha included
            graph.InterpolationMode = InterpolationMode.NearestNeighbor;
            graph.PixelOffsetMode = PixelOffsetMode.Half;

            foreach (var (bounds, bytes) in tiles)
            {
                if (bytes.Length == 0)
                    continue; // nothing to draw for this tile
                try
                {
                    using var source = new MemoryStream(bytes, writable: false);
                    using var image = Image.FromStream(source);
                    graph.SetClip(bounds); // Mono's source copy would otherwise clear the buffer outside the tile
                    graph.DrawImage(image, bounds);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Viewer: dropped an unreadable region {Bounds}.", bounds);
                    continue; // the rest of the frame still draws
                }
                changed = changed.IsEmpty ? bounds : Rectangle.Union(changed, bounds);
            }
        }

        InvalidateFrameRegion(changed);
    }

    /// <summary>Ask for a repaint of the on-screen image of <paramref name="changed"/> (frame space).</summary>
    private void InvalidateFrameRegion(Rectangle changed)
    {
        if (changed.IsEmpty || !IsHandleCreated)
            return;
        var onScreen = FrameToControl(changed);
        try { BeginInvoke(() => { if (!IsDisposed) Invalidate(Rectangle.Inflate(onScreen, 2, 2)); }); }
        catch (InvalidOperationException) { /* the window closed between the check and the post */ }
    }

    /// <summary>
    /// Decodes one video frame and paints it: bytes -> NV12 -> BGRA -> buffer, all in place and sized to
    /// the frame. A bad frame is dropped; the next keyframe repaints the screen. Same rules as
    /// <see cref="ApplyTiles"/>: paint on the UI thread, never in here.
    /// </summary>
    public unsafe void ApplyVideo(VideoPayload video)
    {
        var changed = Rectangle.Empty;
        lock (_sync)
        {
            if (!EnsureDecoder(video))
                return;

            if (!_decoder!.Decode(video.Bytes, _nv12, out var stride))
                return; // an undecodable or dropped frame; the next keyframe recovers

            _buffer ??= NewBuffer(_frameSize);
            var locked = _buffer.LockBits(new Rectangle(Point.Empty, _buffer.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                fixed (byte* nv12 = _nv12)
                    VideoFormat.Nv12ToBgra(nv12, stride, _buffer.Width, _buffer.Height, (byte*)locked.Scan0, locked.Stride);
            }
            finally
            {
                _buffer.UnlockBits(locked);
            }
            changed = new Rectangle(Point.Empty, _buffer.Size);
        }
        InvalidateFrameRegion(changed);
    }

    /// <summary>
    /// Makes sure there is a decoder for this stream, opening one from its sequence header. A new screen
    /// size means a new decoder too (the stream can change shape mid-session); started with a keyframe,
    /// because an H.264 decoder cannot join on a delta frame. False = no usable decoder.
    /// </summary>
    private bool EnsureDecoder(VideoPayload video)
    {
        if (_decoder is not null && (_decoder.Width != video.Size.Width || _decoder.Height != video.Size.Height))
        {
            _decoder.Dispose();
            _decoder = null;
        }
        if (_decoder is null)
        {
            if (!video.IsKeyFrame)
                return false;
            _decoder = new H264Decoder(video.Size.Width, video.Size.Height, video.SequenceHeader);
            if (!_decoder.IsAvailable)
            {
                Log.Warning("No H.264 decoder on this computer; the session will use tiles.");
                _decoder.Dispose();
                _decoder = null;
                return false;
            }
            _nv12 = new byte[VideoFormat.FrameBytes(video.Size.Width, video.Size.Height) * 2];
            if (_frameSize != video.Size)
            {
                _frameSize = video.Size;
                _buffer?.Dispose();
                _buffer = null;
            }
        }
        return true;
    }

    public void ApplyCursor(Point position, bool visible, byte[]? shapePng, Point hotspot)
    {
        Rectangle before, after;
        lock (_sync)
        {
            before = CursorBounds();
            if (shapePng is { Length: > 0 })
            {
                try
                {
                    using var source = new MemoryStream(shapePng, writable: false);
                    using var decoded = new Bitmap(source);
                    var shape = new Bitmap(decoded); // a copy: a bitmap read from a stream needs the stream while it lives
                    _cursorShape?.Dispose();
                    _cursorShape = shape;
                    _cursorHotspot = hotspot;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Viewer: unreadable pointer shape; keeping the previous one.");
                }
            }
            _cursorPosition = position;
            _cursorVisible = visible;
            after = CursorBounds();
        }

        if (!IsHandleCreated)
            return;
        try
        {
            BeginInvoke(() =>
            {
                if (IsDisposed)
                    return;
                if (!before.IsEmpty) Invalidate(Rectangle.Inflate(FrameToControl(before), 2, 2));
                if (!after.IsEmpty) Invalidate(Rectangle.Inflate(FrameToControl(after), 2, 2));
            });
        }
        catch (InvalidOperationException) { /* the window closed between the check and the post */ }
    }

    /// <summary>Where the cursor sits in frame space (empty when hidden or when no shape has arrived).</summary>
    private Rectangle CursorBounds()
    {
        if (!_cursorVisible || _cursorShape is null)
            return Rectangle.Empty;
        return new Rectangle(_cursorPosition.X - _cursorHotspot.X, _cursorPosition.Y - _cursorHotspot.Y,
            _cursorShape.Width, _cursorShape.Height);
    }

    /// <summary>
    /// A back buffer cleared to black, not an empty bitmap. Undelivered regions look black, and later
    /// source-copy draws replace whole tiles, alpha included.
    /// </summary>
    private static Bitmap NewBuffer(Size size)
    {
        var buffer = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using var graph = Graphics.FromImage(buffer);
        graph.Clear(Color.Black);
        return buffer;
    }

    /// <summary>The rectangle the frame image occupies inside the control.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Rectangle DestinationRectangle
    {
        get
        {
            var size = FrameSize;
            var bounds = ClientRectangle;
            if (size.Width <= 0 || size.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
                return bounds;
            if (Fit == FrameFit.Stretch)
                return bounds;

            var scale = Math.Min((double)bounds.Width / size.Width, (double)bounds.Height / size.Height);
            var width = Math.Max(1, (int)Math.Round(size.Width * scale));
            var height = Math.Max(1, (int)Math.Round(size.Height * scale));
            return new Rectangle(
                bounds.X + (bounds.Width - width) / 2,
                bounds.Y + (bounds.Height - height) / 2,
                width, height);
        }
    }

    /// <summary>
    /// Maps a point on this control into remote-screen pixels. False when the point lies on the frame's
    /// black surround, so the host never sees a click it could not have received from real hardware.
    /// </summary>
    public bool TryMapToFrame(Point clientPoint, out Point framePoint)
    {
        framePoint = default;
        var size = FrameSize;
        var area = DestinationRectangle;
        if (size.Width <= 0 || size.Height <= 0 || area.Width <= 0 || area.Height <= 0)
            return false;
        if (!area.Contains(clientPoint))
            return false;

        var x = (clientPoint.X - area.X) / (double)area.Width * size.Width;
        var y = (clientPoint.Y - area.Y) / (double)area.Height * size.Height;
        framePoint = new Point(
            Math.Clamp((int)x, 0, size.Width - 1),
            Math.Clamp((int)y, 0, size.Height - 1));
        return true;
    }

    /// <summary>
    /// Maps a local point into the host's 0..65535 space, the one <c>MOUSEEVENTF_ABSOLUTE</c> takes. False
    /// on the frame's black surround.
    /// </summary>
    public bool TryMapToAbsolute(Point clientPoint, out Point absolute)
    {
        absolute = default;
        if (!TryMapToFrame(clientPoint, out var frame))
            return false;
        var size = FrameSize;
        absolute = new Point(
            Math.Clamp(frame.X * 65535 / Math.Max(1, size.Width - 1), 0, 65535),
            Math.Clamp(frame.Y * 65535 / Math.Max(1, size.Height - 1), 0, 65535));
        return true;
    }

    /// <summary>A frame-space rectangle in control coordinates, for invalidation.</summary>
    public Rectangle FrameToControl(Rectangle frameRect)
    {
        var size = FrameSize;
        var area = DestinationRectangle;
        if (size.Width <= 0 || size.Height <= 0)
            return area;
        var sx = (double)area.Width / size.Width;
        var sy = (double)area.Height / size.Height;
        return Rectangle.FromLTRB(
            area.X + (int)Math.Floor(frameRect.Left * sx),
            area.Y + (int)Math.Floor(frameRect.Top * sy),
            area.X + (int)Math.Ceiling(frameRect.Right * sx),
            area.Y + (int)Math.Ceiling(frameRect.Bottom * sy));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var area = DestinationRectangle;
        lock (_sync)
        {
            if (_buffer is null)
            {
                e.Graphics.Clear(BackColor);
                return;
            }

            using (var back = new SolidBrush(BackColor))
                foreach (var rect in Subtract(ClientRectangle, area))
                    e.Graphics.FillRectangle(back, rect);

            e.Graphics.InterpolationMode = area.Size == _buffer.Size
                ? InterpolationMode.NearestNeighbor   // 1:1, the remote screen's own pixels
                : InterpolationMode.HighQualityBilinear; // shrinking or enlarging: smoothness wins here
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.CompositingMode = CompositingMode.SourceCopy;
            e.Graphics.DrawImage(_buffer, area, new Rectangle(Point.Empty, _buffer.Size), GraphicsUnit.Pixel);

            // The remote cursor rides above the pixels. It is cheap, so every paint redraws it.
            var cursor = CursorBounds();
            if (!cursor.IsEmpty && _cursorShape is not null)
            {
                e.Graphics.CompositingMode = CompositingMode.SourceOver;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(_cursorShape, FrameToControl(cursor));
            }
        }
    }

    private static IEnumerable<Rectangle> Subtract(Rectangle outer, Rectangle inner)
    {
        inner = Rectangle.Intersect(outer, inner);
        if (inner.IsEmpty)
        {
            yield return outer;
            yield break;
        }
        if (inner.Top > outer.Top) yield return Rectangle.FromLTRB(outer.Left, outer.Top, outer.Right, inner.Top);
        if (inner.Bottom < outer.Bottom) yield return Rectangle.FromLTRB(outer.Left, inner.Bottom, outer.Right, outer.Bottom);
        if (inner.Left > outer.Left) yield return Rectangle.FromLTRB(outer.Left, inner.Top, inner.Left, inner.Bottom);
        if (inner.Right < outer.Right) yield return Rectangle.FromLTRB(inner.Right, inner.Top, outer.Right, inner.Bottom);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_sync)
            {
                _buffer?.Dispose();
                _buffer = null;
                _decoder?.Dispose();
                _decoder = null;
                _cursorShape?.Dispose();
                _cursorShape = null;
            }
        }
        base.Dispose(disposing);
    }
}
