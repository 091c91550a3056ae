/*
 * RelaySettings.TryParse turns host and port text into settings, or into a reason for refusal.
 * Accepted rows show the host being trimmed, a blank port falling back to DefaultPort, and a blank
 * host meaning no relay is set, with port 0. Refused rows must hand back the shared None instance.
 */
using ElraVel.Engine;
using Xunit;

namespace ElraVel.Tests;

public class RelaySettingsTests
{
    [Theory]
    [InlineData(" relay.example ", "", "relay.example", RelayProtocol.DefaultPort)]
    [InlineData("10.0.0.5", "7000", "10.0.0.5", 7000)]
    [InlineData("", "", "", 0)]
    public void AcceptedSettings(string host, string port, string expectedHost, int expectedPort)
    {
        // The secret passed here is fixed, so only host and port decide the outcome.
        Assert.True(RelaySettings.TryParse(host, port, "secret", out var settings, out var problem));
        Assert.Equal("", problem);
        Assert.Equal(expectedHost, settings.Host);
        Assert.Equal(expectedPort, settings.Port);
        // IsConfigured follows from a non-empty host alone.
        Assert.Equal(expectedHost.Length > 0, settings.IsConfigured);
    }

    /// <summary>
    /// The rows refuse a port without a host, a URL with a scheme in place of a bare host name, and
    /// a port one above 65535.
    /// </summary>
    [Theory]
    [InlineData("", "5601")]
    [InlineData("https://relay.example", "")]
    [InlineData("relay.example", "65536")]
    public void RefusedSettingsSayWhyAndGiveNone(string host, string port)
    {
        Assert.False(RelaySettings.TryParse(host, port, "secret", out var settings, out var problem));
        Assert.NotEqual("", problem);
        // Assert.Same requires the very None object, not merely an equal value.
        Assert.Same(RelaySettings.None, settings);
    }
}
