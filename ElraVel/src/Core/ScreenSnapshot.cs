/*
 * Grabs the primary screen into a bitmap, scales it to a fixed 800-pixel width and encodes it as
 * JPEG bytes, returning an empty array instead of throwing on any failure.
 */
namespace ElraVel.Core;

using System;
using System.IO;
using System.Linq;

using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Serilog;

/// <summary>
/// Captures the host's primary screen as a small JPEG thumbnail.
/// </summary>
public static class ScreenSnapshot
{
 private const int ThumbnailWidth = 800;
 private const long JpegQuality = 60;

 public static byte[] CaptureJpeg()
 {
  try
  {
   // With no primary screen reported, a 1920x1080 rectangle at the origin is assumed.
   Rectangle bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
   if (bounds.Width <= 0 || bounds.Height <= 0)
   {
    return Array.Empty<byte>();
   }

   using Bitmap full = new(bounds.Width, bounds.Height);
   using (Graphics graphics = Graphics.FromImage(full))
   {
    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
   }

   // The height keeps the aspect ratio: a 1920x1080 screen gives 1080/1920*800 = 450, and Math.Max
   // keeps it at least 1 for very wide bounds.
   int height = Math.Max(1, (int)((float)bounds.Height / bounds.Width * ThumbnailWidth));
   using Bitmap thumbnail = new(full, new Size(ThumbnailWidth, height));
   using MemoryStream stream = new();

   ImageCodecInfo? encoder = ImageCodecInfo.GetImageEncoders()
    .FirstOrDefault(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
   if (encoder is null)
   {
    // Without a matching JPEG codec the default encoder settings are used, so the quality of 60
    // does not apply.
    thumbnail.Save(stream, ImageFormat.Jpeg);
   }
   else
   {
    using EncoderParameters parameters = new(1);
    parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
    thumbnail.Save(stream, encoder, parameters);
   }

   return stream.ToArray();
  }
  catch (Exception exception)
  {
   Log.Error(exception, "Screen snapshot capture failed");
   return Array.Empty<byte>();
  }
 }
}
