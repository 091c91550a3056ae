/*
 * Exercises the standing unattended password from start to end: the policy check, storing it so
 * the stored secret does not contain the plain text, verification, and clearing it, which disables
 * access and makes the old password fail.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class UnattendedAccessTests : RegistryFixture
{
    [Fact]
    public void AStandingPasswordMustMeetPolicyIsStoredHashedAndCanBeCleared()
    {
        Assert.False(UnattendedAccess.MeetsPolicy("short", out var reason));
        // The rejection reason for a five-letter password must name the 8 it falls short of.
        Assert.Contains("8", reason);
        Assert.True(UnattendedAccess.MeetsPolicy("long enough", out _));

        Assert.False(UnattendedAccess.IsEnabled);
        Assert.True(UnattendedAccess.Set("long enough"));
        Assert.True(UnattendedAccess.IsEnabled);
        Assert.DoesNotContain("long enough", MachineStore.ReadSecret("UnattendedPassword"));
        Assert.True(UnattendedAccess.Verify("long enough"));
        // Differs only in the case of the last letter, so verification is case-sensitive.
        Assert.False(UnattendedAccess.Verify("long enougH"));

        Assert.True(UnattendedAccess.Clear());
        Assert.False(UnattendedAccess.IsEnabled);
        Assert.False(UnattendedAccess.Verify("long enough"));
    }
}
