using Xunit;

namespace ElraVel.Tests;

/// <summary>Driving the program's windows from a test, under Mono.</summary>
internal static class FormPump
{
    public static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

    /// <summary>
    /// Shows the form with its awaited continuations brought back to this thread, also when it makes
    /// other windows (each would install Mono's context again).
    /// </summary>
    public static T Open<T>(T form) where T : Form
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        form.Show();
        SynchronizationContext.SetSynchronizationContext(new FormContext(form));
        return form;
    }

    /// <summary>Runs this thread's window messages, and with them the form's awaited continuations, until done.</summary>
    public static void PumpUntil(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext sends continuations to whichever thread first made one,
    /// which under xunit may be another test's.
    /// </summary>
    private sealed class FormContext(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => form.BeginInvoke(d, state);
    }
}
