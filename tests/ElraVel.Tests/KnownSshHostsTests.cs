using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class KnownSshHostsTests : RegistryFixture
{
    [Fact]
    public void AKeyIsTrustedOnFirstUseThenComparedAndForgotten()
    {
        var fingerprint = KnownSshHosts.Fingerprint(new byte[] { 1, 2, 3 });
        Assert.StartsWith("SHA256:", fingerprint);
        Assert.Equal(KnownSshHosts.Verdict.Unknown, KnownSshHosts.Check(KnownSshHosts.Remembered("Server", 22), fingerprint));

        KnownSshHosts.Remember("Server", 22, fingerprint);
        Assert.Equal(KnownSshHosts.Verdict.Known, KnownSshHosts.Check(KnownSshHosts.Remembered(" server ", 22), fingerprint));
        Assert.Equal(KnownSshHosts.Verdict.Changed, KnownSshHosts.Check(fingerprint, KnownSshHosts.Fingerprint(new byte[] { 4 })));
        Assert.Equal(KnownSshHosts.Verdict.Unknown, KnownSshHosts.Check(fingerprint, ""));
        Assert.Equal("", KnownSshHosts.Remembered("server", 2222));

        KnownSshHosts.Forget("server", 22);
        Assert.Equal("", KnownSshHosts.Remembered("server", 22));
    }
}
