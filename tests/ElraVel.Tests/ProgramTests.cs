/*
 * Calls the private Program.TrayStart by reflection and checks the tuple it returns: whether to
 * show the join window, whether to start hidden, and whether to run as agent.
 */
using System.Reflection;
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class ProgramTests : RegistryFixture
{
    // The stand-in's service control manager has no ElraVel service, so only a session helper is not the agent.
    [Theory]
    [InlineData(false, new string[0], RunMode.Application, true, true, true)]
    [InlineData(true, new[] { "--show" }, RunMode.Application, false, false, true)]
    [InlineData(true, new string[0], RunMode.SessionHelper, false, true, false)]
    public void TheTrayJoinsFirstWhenNotConfiguredThenOpensTheMainWindow(bool configured, string[] args, RunMode mode, bool join, bool hidden, bool agent)
    {
        // Writing only the API URL is enough for the computer to count as configured.
        if (configured) ConfigManager.WriteValue("Setup", "ApiUrl", "https://gw.example/site");
        var trayStart = typeof(MainForm).Assembly.GetType("ElraVel.Program")!.GetMethod("TrayStart", BindingFlags.NonPublic | BindingFlags.Static)!;
        // When not configured, the join window comes first; --show opens the window visibly; a
        // session helper starts hidden and is not the agent.
        Assert.Equal((join, hidden, agent), trayStart.Invoke(null, new object[] { args, mode }));
    }
}
