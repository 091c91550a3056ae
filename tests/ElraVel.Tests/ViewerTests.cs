/*
 * Drives the remote viewer form against a loopback session host. It waits for the first frame,
 * clicks on the scaled picture and checks the absolute mouse coordinates the host logs, then sends
 * Tab through the form's key handling. It uploads a file into a chosen folder and finally checks
 * the error shown when a download targets a path already taken by a file. Protected handlers and
 * private methods are reached by reflection, and FormPump keeps messages flowing until each
 * condition holds.
 */
using System.IO;
using System.Reflection;
using ElraVel.Core;
using ElraVel.Services;
using Xunit;
using static ElraVel.Tests.FormPump;

namespace ElraVel.Tests;

/// <summary>The remote viewer window against the agent's session host, over loopback, with the gateway stand-in.</summary>
public class ViewerTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly int _port = SessionHostTests.FreePort();

    public ViewerTests(ManagementServerFixture server)
    {
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
        ConfigManager.WriteOperatorToken(server.OperatorToken);
    }

    [Fact]
    public void TheViewerShowsTheScreenClicksWhereClickedAndSendsAFileIntoTheFolderNamed()
    {
        using var host = new SessionHost((_, _) => { }, _port, (_, _) => true, null);
        Assert.True(host.Start());
        var viewer = new RemoteViewerForm("127.0.0.1", _port);
        viewer.SetSupportPassword(SupportIdentity.Password);
        Open(viewer);
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var file = Path.GetTempFileName();
        try
        {
            var canvas = (FrameCanvas)viewer.Controls["_screenBox"];
            var screen = Screen.PrimaryScreen.Bounds.Size;
            PumpUntil(() => canvas.HasContent);
            Assert.Equal((screen, $"Connected to 127.0.0.1 ({screen.Width}x{screen.Height})"), (canvas.FrameSize, viewer.Text));

            var picture = canvas.DestinationRectangle;
            // A point one third across and two thirds down the picture is mapped back to screen
            // pixels and then to the 0..65535 absolute range: on a 1920-wide screen drawn 960
            // wide, an offset of 320 gives 640 pixels and 640 * 65535 / 1919 = 21856.
            var at = new Point(picture.X + picture.Width / 3, picture.Y + picture.Height * 2 / 3);
            int x = (at.X - picture.X) * screen.Width / picture.Width * 65535 / (screen.Width - 1);
            int y = (at.Y - picture.Y) * screen.Height / picture.Height * 65535 / (screen.Height - 1);
            var input = SessionHostTests.InputLog().Length;
            foreach (var handler in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
            string[] Clicks() => SessionHostTests.InputLog().Skip(input).Where(line => !line.EndsWith("flags=0xc001")).ToArray(); // moves left out
            // Waiting for exactly two entries past the starting count means both the press and the
            // release reached the host.
            PumpUntil(() => Clicks().Length == 2);
            Assert.Equal(new[] { $"mouse x={x} y={y} data=0 flags=0xc003", $"mouse x={x} y={y} data=0 flags=0xc005" }, Clicks());
            var tab = Message.Create(viewer.Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero); // WM_KEYDOWN, then the release
            // A true result shows the form takes Tab itself rather than letting it move focus
            // between controls.
            Assert.True(viewer.PreProcessMessage(ref tab));
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewer, new object[] { new KeyEventArgs(Keys.Tab) });
            PumpUntil(() => Clicks().Length == 4);
            // The press and the release differ only in their flags.
            Assert.Equal(new[] { "key vk=0x9 scan=0x0 flags=0x0", "key vk=0x9 scan=0x0 flags=0x2" }, Clicks().Skip(2));

            File.WriteAllText(file, "hello");
            // The upload folder is set before sending, and the arrival is polled because the host
            // may still hold the file while writing it.
            typeof(RemoteViewerForm).GetMethod("SetUploadFolder", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewer, new object[] { folder });
            typeof(RemoteViewerForm).GetMethod("SendFiles", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewer, new object[] { new[] { file } });
            var arrived = Path.Combine(folder, Path.GetFileName(file));
            PumpUntil(() => Content(arrived) == "hello");
            using var files = new RemoteFilesForm(viewer); // a folder copied down where a file has its name
            typeof(RemoteFilesForm).GetMethod("Enqueue", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(files, new object[] { new ElraVel.Engine.RemoteEntry(Path.GetFileName(file), true, 0, default), "/", Path.GetTempPath() });
            typeof(RemoteFilesForm).GetMethod("StartNext", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(files, null);
            // StartNext runs the queued copy, and the status label must report the write failure.
            Assert.StartsWith("Cannot write to that folder: ", Find<Label>(files, "_status").Text);
        }
        finally
        {
            // Runs even when an assertion fails, so the viewer closes and the temp file and upload
            // folder are removed.
            viewer.Close();
            File.Delete(file);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>The file's text once the host has let go of it.</summary>
    private static string Content(string path)
    {
        // A file not yet created or still held open throws IOException, which reads as empty so
        // PumpUntil keeps waiting.
        try { return File.ReadAllText(path); } catch (IOException) { return ""; }
    }
}
