/*
 * Checks that CommandLine.Parse turns flags into run modes and that Option and ShowWindow read
 * values and switches out of the argument array.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Matching ignores case, as "--SERVICE" shows, and "--service" wins over "--configure" when
    /// both are given.
    /// </summary>
    [Theory]
    [InlineData(new string[0], RunMode.Application)]
    [InlineData(new[] { "--SERVICE" }, RunMode.Service)]
    [InlineData(new[] { "--session-helper" }, RunMode.SessionHelper)]
    [InlineData(new[] { "--install-service" }, RunMode.InstallService)]
    [InlineData(new[] { "--uninstall-service" }, RunMode.UninstallService)]
    [InlineData(new[] { "--service-status" }, RunMode.ServiceStatus)]
    [InlineData(new[] { "--unattended-setup" }, RunMode.UnattendedSetup)]
    [InlineData(new[] { "--configure", "--relay-port", "5601" }, RunMode.Configure)]
    [InlineData(new[] { "--configure", "--service" }, RunMode.Service)]
    public void ModesAreParsed(string[] args, RunMode expected) => Assert.Equal(expected, CommandLine.Parse(args));

    [Fact]
    public void OptionsTakeTheNextArgumentOrAnEqualsValue()
    {
        // Only the first '=' splits name from value, so "a=b" survives; a name may be given
        // without dashes; an option at the end with no following argument yields null.
        var args = new[] { "--configure", "--api-url=https://gw.example/a=b", "--relay-host", "relay.example", "--relay-port" };
        Assert.Equal("https://gw.example/a=b", CommandLine.Option(args, "--api-url"));
        Assert.Equal("relay.example", CommandLine.Option(args, "relay-host"));
        Assert.Null(CommandLine.Option(args, "--relay-port"));
        Assert.Null(CommandLine.Option(args, "--join-code"));
        Assert.True(CommandLine.ShowWindow(new[] { "--show" }));
        Assert.False(CommandLine.ShowWindow(new[] { "--service" }));
    }
}
