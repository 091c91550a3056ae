namespace ElraVel.Core;

/// <summary>What <see cref="GatewayTls.Decide"/> concludes about the gateway's certificate.</summary>
public enum GatewayVerdict
{
    Accept,
    RefuseMissing,
    RefuseMismatch,
    ConfirmFirstUse
}
