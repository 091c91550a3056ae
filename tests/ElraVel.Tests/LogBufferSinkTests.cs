/*
 * Checks that LogBufferSink turns Serilog events at warning level and above into log rows stamped
 * with the configured host name.
 */
using ElraVel.Core;
using Serilog;
using Xunit;

namespace ElraVel.Tests;

public class LogBufferSinkTests : RegistryFixture
{
    [Fact]
    public void WarningsAndErrorsBecomeRowsForThisHost()
    {
        // LogBuffer is shared, so it is emptied first to drop rows left by earlier tests.
        LogBuffer.DequeueAll();
        ConfigManager.WriteValue("Host", "Name", "PC-7");
        // The logger passes Debug and above, so it is the sink itself that leaves out the
        // Information event.
        using (var log = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new LogBufferSink()).CreateLogger())
        {
            log.Information("routine");
            log.Warning("disk {Percent}% full", 91);
            log.Error(new InvalidOperationException("boom"), "sync failed");
        }

        var rows = LogBuffer.DequeueAll();
        Assert.Equal(new[] { "WARNING", "ERROR" }, rows.Select(r => r.Level));
        Assert.All(rows, r => Assert.Equal("PC-7", r.Hostname));
        // The message is rendered with its property value, and the error row's Exception text
        // holds the exception's message.
        Assert.Equal("disk 91% full", rows[0].Message);
        Assert.Contains("boom", rows[1].Exception);
    }
}
