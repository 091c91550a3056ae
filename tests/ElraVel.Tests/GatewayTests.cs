/*
 * Checks ApiSignature's request signing against a fixed vector, and GatewayTls's certificate
 * decisions and transport rules as pure functions.
 */
using System.Text;
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class GatewayTests
{
    [Fact]
    public void SignatureMatchesAnIndependentlyComputedVector()
    {
        // hash_hmac('sha256', "v2\nPOST\n1700000000\n0011...eeff\naction=sync&b=x%20y&b=z\n" . hash('sha256', '{"a":1}'), 's3cret')
        var query = new[]
        {
            new KeyValuePair<string, string>("b", "z"),
            new KeyValuePair<string, string>("action", "sync"),
            new KeyValuePair<string, string>("b", "x y"),
        };
        // Pairs are sorted by key and then by value, and the space is encoded as %20 rather than
        // +, which gives the string asserted below.
        var canonical = ApiSignature.CanonicalQuery(query);
        var bodyHash = ApiSignature.HashBody(Encoding.UTF8.GetBytes("{\"a\":1}"));

        Assert.Equal("action=sync&b=x%20y&b=z", canonical);
        Assert.Equal("015abd7f5cc57a2dd94b7590f04ad8084273905ee33ec5cebeae62276a97f862", bodyHash);
        // The method is passed in lower case while the reference string uses POST, so Compute
        // upper-cases it.
        Assert.Equal("343f81732177254228386118e03bb3c3437017f425e8df1e02fc7743b77fe5d0",
            ApiSignature.Compute("post", "1700000000", "00112233445566778899aabbccddeeff", canonical, bodyHash, "s3cret"));
    }

    [Fact]
    public void CertificateVerdicts()
    {
        const string pin = "AB:CD:EF:01";
        // A set pin is compared with colons and case ignored. An empty presented thumbprint is
        // refused. An empty pin with true accepts, and a whitespace-only pin with false asks for
        // first-use confirmation.
        Assert.Equal(GatewayVerdict.RefuseMissing, GatewayTls.Decide(pin, "", true));
        Assert.Equal(GatewayVerdict.Accept, GatewayTls.Decide(pin, "abcdef01", false));
        Assert.Equal(GatewayVerdict.RefuseMismatch, GatewayTls.Decide(pin, "abcdef02", true));
        Assert.Equal(GatewayVerdict.Accept, GatewayTls.Decide("", "abcdef02", true));
        Assert.Equal(GatewayVerdict.ConfirmFirstUse, GatewayTls.Decide(" ", "abcdef02", false));
    }

    [Fact]
    public void ThumbprintsCompareInAnyWritingAndShowInPairs()
    {
        // Matching ignores the invisible left-to-right mark, spaces, dashes and case, but a value
        // made only of separators does not match an empty one.
        Assert.True(GatewayTls.Matches("\u200eab cd-ef", "ABCDEF"));
        Assert.False(GatewayTls.Matches("::", ""));
        // Fingerprint upper-cases the hex digits and joins them in pairs with colons, leaving an
        // odd last digit on its own.
        Assert.Equal("AB:CD:E", GatewayTls.Fingerprint("ab-cd-e"));
    }

    /// <summary>
    /// The scheme is compared regardless of case, and loopback hosts may use plain http even when
    /// https is required.
    /// </summary>
    [Theory]
    [InlineData("http://gw.example/api", false, true)]
    [InlineData("http://gw.example/api", true, false)]
    [InlineData("HTTPS://gw.example/api", true, true)]
    [InlineData("http://127.0.0.1:8080/api", true, true)]
    public void PlainHttpIsRefusedWhenHttpsIsRequiredExceptOnLoopback(string url, bool requireHttps, bool allowed)
        => Assert.Equal(allowed, GatewayTls.TransportAllowed(url, requireHttps));
}
