using System.Drawing;

namespace ElraVel.Engine.Video;

/// <summary>
/// One H.264 access unit as it crosses the wire: the screen size it encodes, whether a decoder can start
/// on it, the stream's sequence header (SPS and PPS, Annex B; sent with keyframes) and the frame itself.
/// </summary>
public sealed record VideoPayload(Size Size, bool IsKeyFrame, byte[] SequenceHeader, byte[] Bytes);
