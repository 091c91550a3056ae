/*
 * SoftwareCatalog sorts installed-software entries into categories and tells real user registry
 * hives from the others. Classify takes an entry's name, system-component flag, parent and release
 * type. IsRealUserHive judges a hive name on its own.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class SoftwareCatalogTests
{
    /// <summary>
    /// The first three rows get their category from the parent or the release type alone. Later
    /// rows fall back to the name, with the system-component flag making a component even of a name
    /// that otherwise reads as an application, and Application when nothing else matches.
    /// </summary>
    [Theory]
    [InlineData("Anything", false, "{PARENT}", null, SoftwareCategory.Update)]
    [InlineData("Anything", false, null, "Driver", SoftwareCategory.Driver)]
    [InlineData("Anything", false, null, "Hotfix", SoftwareCategory.Update)]
    [InlineData("Security Update for Microsoft Office (KB5002100)", false, null, null, SoftwareCategory.Update)]
    [InlineData("Windows Driver Package - Intel Net", false, null, null, SoftwareCategory.Driver)]
    [InlineData("7-Zip", true, null, null, SoftwareCategory.Component)]
    [InlineData("Microsoft Visual C++ 2015-2022 Redistributable (x64)", false, null, null, SoftwareCategory.Component)]
    [InlineData("7-Zip 23.01 (x64)", false, null, null, SoftwareCategory.Application)]
    public void RowsAreClassifiedInOrder(string name, bool systemComponent, string? parent, string? release, SoftwareCategory expected)
        => Assert.Equal(expected, SoftwareCatalog.Classify(name, systemComponent, parent, release));

    /// <summary>
    /// Only the plain S-1-5-21 account name counts. Its _Classes twin, .DEFAULT, S-1-5-18 and an
    /// empty name are refused.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-1001", true)]
    [InlineData("S-1-5-21-1004336348-1177238915-682003330-1001_Classes", false)]
    [InlineData(".DEFAULT", false)]
    [InlineData("S-1-5-18", false)]
    [InlineData("", false)]
    public void OnlyAccountHivesAreRealUsers(string name, bool expected) => Assert.Equal(expected, SoftwareCatalog.IsRealUserHive(name));
}
