/*
 * Immutable value records for two server answers: the approval state of a session (AccessStatus)
 * and whether a joined session's token still holds (SessionTokenCheck). AccessStatus keeps the raw
 * status text and derives IsApproved, IsRejected and IsPending by case-insensitive comparison.
 * SessionTokenCheck keeps "could not reach" apart from "refused" through Reachable.
 */
using System;

namespace ElraVel.Core
{
    /// <summary>
    /// One answer to "has this session been approved".
    /// </summary>
    public readonly record struct AccessStatus(
        string Status,
        string Requester,
        string Reason,
        string CertThumbprint)
    {
        /// <summary>
        /// The short form leaves CertThumbprint as "".
        /// </summary>
        public AccessStatus(string status, string requester, string reason) : this(status, requester, reason, string.Empty) { }

        /// <summary>
        /// "none" matches none of IsApproved, IsRejected or IsPending, so all three are false.
        /// </summary>
        public static AccessStatus None => new AccessStatus("none", string.Empty, string.Empty);

        /// <summary>
        /// Case-insensitive, so "Approved" counts. A null Status makes all three checks false.
        /// </summary>
        public bool IsApproved => string.Equals(Status, "approved", StringComparison.OrdinalIgnoreCase);
        public bool IsRejected => string.Equals(Status, "rejected", StringComparison.OrdinalIgnoreCase);
        public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The answer to "is this joined session still real".
    ///
    /// <para>
    /// <see cref="Reachable"/> exists because not hearing back is not the same as being refused.
    /// </para>
    /// </summary>
    public readonly record struct SessionTokenCheck(bool Reachable, bool Valid, string Requester)
    {
        /// <summary>
        /// Reachable is false here: the server did not answer, which is not the same as refusing
        /// the token.
        /// </summary>
        public static SessionTokenCheck Unavailable { get; } = new SessionTokenCheck(false, false, "");
        /// <summary>
        /// Reachable but not valid: the server answered and refused the token.
        /// </summary>
        public static SessionTokenCheck Rejected { get; } = new SessionTokenCheck(true, false, "");

        /// <summary>Who the server says a token belongs to.</summary>
        public static SessionTokenCheck Accepted(string requester) =>
            new SessionTokenCheck(true, true, requester ?? "");
    }
}
