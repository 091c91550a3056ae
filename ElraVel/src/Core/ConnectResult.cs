/*
 * Result of asking the server to connect to a host. Message, target IP, session token and
 * certificate thumbprint all default to "" rather than null.
 */
namespace ElraVel.Core
{
    public class ConnectResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Stays 0 unless the server supplies a session.
        /// </summary>
        public int SessionId { get; set; }
        public string TargetIp { get; set; } = string.Empty;

        /// <summary>
        /// Session token, when the server issues one.
        /// </summary>
        public string SessionToken { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "". Under GatewayTls.Decide a blank pin means no pin.
        /// </summary>
        public string CertThumbprint { get; set; } = string.Empty;
    }
}
