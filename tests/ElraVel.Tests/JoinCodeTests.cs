/*
 * Checks that join codes survive being wrapped and quoted, and that each kind of bad input is
 * reported with its own JoinCodeProblem.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class JoinCodeTests
{
    [Fact]
    public void ACodeRoundTripsEvenWhenWrappedAndQuoted()
    {
        // The secret holds +, / and =, and they must come back unchanged.
        var code = JoinCode.Build("https://gw.example/site", "s3cret+/=");
        // The code is quoted and broken after ten characters with CR LF and indentation; TryParse
        // must strip the quotes, the line break and the spaces.
        var wrapped = "\"" + code.Substring(0, 10) + "\r\n  " + code.Substring(10) + "\"";

        Assert.True(JoinCode.TryParse(wrapped, out var parsed, out var problem));
        Assert.Equal(JoinCodeProblem.None, problem);
        Assert.Equal(new JoinCode("https://gw.example/site", "s3cret+/="), parsed);
    }

    [Theory]
    [InlineData("  ", JoinCodeProblem.Empty)]
    [InlineData("https://gw.example", JoinCodeProblem.NotACode)]
    [InlineData("PD1.!!!", JoinCodeProblem.Damaged)]
    [InlineData("PD1.e30", JoinCodeProblem.BadAddress)]
    public void EachProblemIsNamed(string text, JoinCodeProblem expected)
    {
        Assert.False(JoinCode.TryParse(text, out _, out var problem));
        Assert.Equal(expected, problem);
    }

    [Fact]
    public void AnFtpAddressOrAMissingSecretIsRefused()
    {
        // Build returns a code for these inputs, so it is TryParse that refuses an ftp address and
        // a whitespace-only secret.
        Assert.False(JoinCode.TryParse(JoinCode.Build("ftp://gw.example", "x"), out _, out var scheme));
        Assert.Equal(JoinCodeProblem.BadAddress, scheme);
        Assert.False(JoinCode.TryParse(JoinCode.Build("https://gw.example", " "), out _, out var secret));
        Assert.Equal(JoinCodeProblem.NoSecret, secret);
    }
}
