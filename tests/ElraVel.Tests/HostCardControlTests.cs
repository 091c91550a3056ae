/*
 * Checks that each of the host card's four buttons raises its own event, carrying the host last
 * passed to UpdateHost rather than the one given to the constructor.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class HostCardControlTests
{
    [Fact]
    public void EachButtonRaisesItsEventForTheCurrentHost()
    {
        using var form = new Form();
        var card = new HostCardControl(new HostInfo { Hostname = "OLD" });
        form.Controls.Add(card);
        form.Show();
        card.UpdateHost(new HostInfo { Hostname = "PC-1", IsRequestingHelp = true });

        var raised = new List<string>();
        card.ConnectRequested += (_, h) => raised.Add("connect " + h.Hostname);
        card.ChatRequested += (_, h) => raised.Add("chat " + h.Hostname);
        // The support event reports Requesting as False for a host whose IsRequestingHelp is true.
        card.SupportRequested += (_, e) => raised.Add($"support {e.Host.Hostname} {e.Requesting}");
        card.ViewLogsRequested += (_, h) => raised.Add("logs " + h.Hostname);
        // Buttons are found by control name and clicked in order, so raised records the order of
        // the events.
        foreach (var button in new[] { "_connect", "_chat", "_support", "_logs" })
            ((Button)card.Controls[button]).PerformClick();

        Assert.Equal(new[] { "connect PC-1", "chat PC-1", "support PC-1 False", "logs PC-1" }, raised);
    }
}
