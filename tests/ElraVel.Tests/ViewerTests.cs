using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ElraVel.Core;
using ElraVel.Services;
using Xunit;

namespace ElraVel.Tests;

/// <summary>The remote viewer window against the agent's session host, over loopback, with the gateway stand-in.</summary>
public class ViewerTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly int _port = FreePort();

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
        viewer.Show();
        SynchronizationContext.SetSynchronizationContext(new FormContext(viewer));
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var file = Path.GetTempFileName();
        try
        {
            var canvas = (FrameCanvas)viewer.Controls["_screenBox"];
            var screen = Screen.PrimaryScreen.Bounds.Size;
            PumpUntil(() => canvas.HasContent);
            Assert.Equal((screen, $"Connected to 127.0.0.1 ({screen.Width}x{screen.Height})"), (canvas.FrameSize, viewer.Text));

            var picture = canvas.DestinationRectangle;
            var at = new Point(picture.X + picture.Width / 3, picture.Y + picture.Height * 2 / 3);
            int x = (at.X - picture.X) * screen.Width / picture.Width * 65535 / (screen.Width - 1);
            int y = (at.Y - picture.Y) * screen.Height / picture.Height * 65535 / (screen.Height - 1);
            var input = InputLog().Length;
            foreach (var handler in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
            string[] Clicks() => InputLog().Skip(input).Where(line => !line.EndsWith("flags=0xc001")).ToArray(); // moves left out
            PumpUntil(() => Clicks().Length == 2);
            Assert.Equal(new[] { $"mouse x={x} y={y} data=0 flags=0xc003", $"mouse x={x} y={y} data=0 flags=0xc005" }, Clicks());

            File.WriteAllText(file, "hello");
            typeof(RemoteViewerForm).GetMethod("SetUploadFolder", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewer, new object[] { folder });
            typeof(RemoteViewerForm).GetMethod("SendFiles", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewer, new object[] { new[] { file } });
            var arrived = Path.Combine(folder, Path.GetFileName(file));
            PumpUntil(() => File.Exists(arrived) && Content(arrived) == "hello");
        }
        finally
        {
            viewer.Close();
            File.Delete(file);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>Runs this thread's window messages, and with them the form's awaited continuations, until done.</summary>
    private static void PumpUntil(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    /// <summary>Brings the form's awaited continuations back to this thread (Mono's WindowsFormsSynchronizationContext may not).</summary>
    private sealed class FormContext(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => form.BeginInvoke(d, state);
    }

    /// <summary>The file's text, read beside the host still writing it.</summary>
    private static string Content(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private static string[] InputLog()
    {
        var state = Environment.GetEnvironmentVariable("ELRAVEL_WIN32_STATE");
        var log = Path.Combine(string.IsNullOrEmpty(state) ? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".elravel-win32") : state, "input.log");
        return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
