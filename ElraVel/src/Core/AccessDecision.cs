/*
 * Holds an access request's outcome: approval, session token, certificate thumbprint.
 */
namespace ElraVel.Core;

public readonly record struct AccessDecision(bool Approved, string SessionToken, string CertThumbprint)
{
    /// <summary>
    /// One shared refusal, with empty token and thumbprint.
    /// </summary>
    public static AccessDecision Denied { get; } = new(false, string.Empty, string.Empty);
}
