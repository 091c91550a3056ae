/*
 * Every five seconds, a Windows Forms timer asks the repository whether this host has a pending
 * request. When one is pending, it shows a modal approval dialog, sends the answer back, and
 * raises Approved only after an allow has been sent. The constructor only sets up the timer, so
 * Start must be called afterwards; Dispose stops the timer.
 */
using System;
using System.Threading.Tasks;
using ElraVel.Core;
using ElraVel.Core.Interfaces;
using Serilog;

namespace ElraVel.Services;

/// <summary>
/// Polls this PC's own pending-request flag and asks the local user to
/// allow or deny an incoming support request.
/// </summary>
public sealed class AccessRequestWatcher : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly IHostRepository _repository;
    private bool _asking;

    /// <summary>Raised on the UI thread once the user has approved a request,
    /// so the owner can launch its companion session.</summary>
    public event Action<string, string>? Approved;

    public AccessRequestWatcher(IHostRepository repository)
    {
        _repository = repository;
        _timer.Interval = (int)Interval.TotalMilliseconds;
        // ConfigureAwait(true) keeps each continuation on the UI thread, so the dialog, the
        // Approved event and the timer restart all run there.
        _timer.Tick += async (_, _) => await PollAsync().ConfigureAwait(true);
    }

    public void Start() => _timer.Start();

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }

    private async Task PollAsync()
    {
        if (_asking) return; // A dialog is already open; leave the next tick to decide.

        // Stop while this probe is in flight so a slow or timed-out request
        // cannot pile a second probe on top of the first.
        _timer.Stop();
        try
        {
            var myName = ConfigManager.ThisHostName();
            var result = await _repository.CheckIncomingRequestAsync(myName).ConfigureAwait(true);
            // Any status other than pending, compared without regard to case, skips the dialog;
            // the outer finally still restarts the timer.
            if (!string.Equals(result.Status, "pending", StringComparison.OrdinalIgnoreCase))
                return;

            _asking = true;
            try
            {
                bool allowed;
                using (var dialog = new IncomingRequestForm(result.Requester, result.Reason))
                {
                    dialog.TopMost = true;
                    allowed = dialog.ShowDialog() == DialogResult.OK;
                }

                // The answer is sent before logging and raising Approved, so if sending throws,
                // the catch logs it, Approved is not raised, and the inner finally still clears
                // _asking.
                await _repository.RespondToRequestAsync(myName, allowed).ConfigureAwait(true);
                Log.Information("Access request from {Requester} was {Decision}.", result.Requester, allowed ? "allowed" : "denied");
                if (allowed) Approved?.Invoke(result.Requester, result.Reason ?? "");
            }
            finally
            {
                _asking = false;
            }
        }
        catch (Exception ex)
        {
            // The API may simply be unreachable this tick; the next one will retry.
            Log.Debug(ex, "Could not check for an incoming access request.");
        }
        finally
        {
            _timer.Start();
        }
    }
}
