/*
 * Checks that the operator token window stores a pasted token and closes only when the token is
 * well formed.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class OperatorTokenFormTests : RegistryFixture
{
    [Theory]
    [InlineData(" abcdef0123456789:0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef ", true)]
    [InlineData("abcdef0123456789:0123456789abcdef", false)]
    public void OnlyAWellFormedTokenIsStoredAndClosesTheWindow(string pasted, bool accepted)
    {
        using var form = new OperatorTokenForm();
        form.Show();
        form.Controls.Find("_token", true)[0].Text = pasted;
        ((Button)form.Controls.Find("_ok", true)[0]).PerformClick();

        // A refused token leaves DialogResult at None, so the window stays open and nothing is
        // stored.
        Assert.Equal(accepted ? DialogResult.OK : DialogResult.None, form.DialogResult);
        Assert.Equal(accepted ? pasted.Trim() : "", ConfigManager.ReadOperatorToken());
    }
}
