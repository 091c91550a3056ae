using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElraVel.Core.Interfaces;

namespace ElraVel.Core
{
    /// <summary>
    /// The agent's only path to the gateway.
    ///
    /// Everything goes to the gateway over HTTPS, authenticated with an HMAC
    /// signature.
    ///
    /// Calls are grouped by who may make them, because the two kinds are signed
    /// differently and granted different powers:
    ///
    ///   - Machine calls (heartbeat, logs, software, help) are authenticated with
    ///     the enrolled host's own key, or the shared secret before enrolment.
    ///   - Operator calls (browse the fleet, connect, request access) are
    ///     authenticated with one operator's identity and token.
    /// </summary>
    public class ApiService : IApiClient
    {
        private static readonly HttpClient Http = new(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = ValidateGatewayCertificate
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// The gateway may present a self-signed certificate, so acceptance is
        /// decided against the pinned fingerprint rather than by chain
        /// validation alone.
        /// </summary>
        private static bool ValidateGatewayCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            // The thumbprint as the server sent it, in its own format, exactly
            // as the pin is stored. "AA:BB:CC" (older endpoint files) and a bare
            // hex string refer to the same certificate, and both must verify.
            var presented = certificate?.Thumbprint ?? "";
            var pinned = ConfigManager.ApiCertThumbprint;

            switch (GatewayTls.Decide(pinned, presented, errors == SslPolicyErrors.None))
            {
                case GatewayVerdict.Accept:
                    return true;
                case GatewayVerdict.RefuseMismatch:
                    // Refuse, and say so: a silent failure is indistinguishable
                    // from the network being down.
                    Serilog.Log.Error(
                        "The management server presented certificate {Presented}, but this machine expects {Pinned}. " +
                        "Refusing. If the server's certificate was replaced, run the setup wizard and confirm the new fingerprint.",
                        GatewayTls.Fingerprint(presented), GatewayTls.Fingerprint(pinned));
                    return false;
                case GatewayVerdict.ConfirmFirstUse:
                    Serilog.Log.Error(
                        "The management server's certificate ({Fingerprint}) is not one this computer trusts and none is pinned. " +
                        "Refusing. Run the setup wizard once to confirm it.",
                        GatewayTls.Fingerprint(presented));
                    return false;
                default:
                    Serilog.Log.Error("The management server presented no certificate. Refusing.");
                    return false;
            }
        }

        private string _gatewayUrl;
        private string _apiSecret;
        private string _agentKey;
        private string _operatorToken;

        public ApiService()
        {
            _gatewayUrl = "";
            _apiSecret = "";
            _agentKey = "";
            _operatorToken = "";
            UpdateConfig();
        }

        /// <summary>
        /// Reload settings from <see cref="ConfigManager"/>.
        /// </summary>
        public void UpdateConfig()
        {
            _gatewayUrl = ConfigManager.ResolveAgentGatewayUrl();
            _apiSecret = ConfigManager.ReadApiSecret();
            _agentKey = ConfigManager.ReadAgentKey();
            _operatorToken = ConfigManager.ReadOperatorToken();
        }

        /// <summary>
        /// A call names its own credentials.
        /// An operator makes the calls that read the fleet or ask for access and
        /// signs them with the operator token. A machine authenticates with its
        /// own key and names its host; it sends no operator header.
        /// </summary>
        private static readonly HashSet<string> OperatorActions = new(StringComparer.Ordinal)
        {
            "hosts", "host_software", "host_logs", "connect", "access_request"
        };

        /// <summary>
        /// Wait between enrolment attempts while the server has no open window.
        /// Attempting on every report would fail on every report, each one a
        /// recorded failed authentication, and look exactly like an attack.
        /// </summary>
        private static readonly TimeSpan EnrolmentRetryInterval = TimeSpan.FromMinutes(10);
        private DateTime _nextEnrolmentAttemptUtc = DateTime.MinValue;

        private (string secret, string? host, string? operatorId) CredentialFor(string action)
        {
            if (OperatorActions.Contains(action) && ConfigManager.TrySplitOperatorToken(_operatorToken, out var operatorId, out var secret))
                return (secret, null, operatorId);

            if (!string.IsNullOrEmpty(_agentKey) && action != "enroll")
                return (_agentKey, ConfigManager.ThisHostName(), null);

            // Before enrolment the shared secret is all there is. It still works:
            // it is simply the same credential for every host.
            return (_apiSecret, null, null);
        }

        public async Task<bool> EnsureEnrolledAsync()
        {
            if (!string.IsNullOrEmpty(_agentKey)) return true;
            if (!IsConfigured || string.IsNullOrEmpty(_apiSecret)) return false;
            if (DateTime.UtcNow < _nextEnrolmentAttemptUtc) return false;
            _nextEnrolmentAttemptUtc = DateTime.UtcNow + EnrolmentRetryInterval;

            if (!MachineStore.IsWritable)
            {
                Serilog.Log.Debug("Not elevated, so this process cannot store an agent key; using the shared secret.");
                return false;
            }

            var envelope = await PostJsonAsync("enroll", new { hostname = ConfigManager.ThisHostName() }).ConfigureAwait(false);

            // A key this host already has on file is never handed back, even
            // replacing it sends nothing. The host has to be allowed first.
            if (envelope is { } held && held.TryGetProperty("pendingApproval", out var pending)
                && pending.ValueKind == JsonValueKind.True)
            {
                Serilog.Log.Information(
                    "This computer already has a key on the server. A replacement has to be allowed in the dashboard, under Credentials, before it can enrol again.");
                return false;
            }

            if (!IsOk(envelope)
                || !envelope!.Value.TryGetProperty("agentKey", out var key)
                || key.GetString() is not { Length: 64 } issued)
            {
                // No window open, or the server's secret differs from ours. Keep
                // using the shared secret: nothing is worse off than before.
                Serilog.Log.Information("Enrolment did not produce a key; this agent keeps using the shared secret.");
                return false;
            }

            if (!ConfigManager.WriteAgentKey(issued))
            {
                Serilog.Log.Warning("An agent key was issued but could not be stored.");
                return false;
            }

            _agentKey = issued;
            Serilog.Log.Information("This machine enrolled and now has a gateway key of its own.");
            return true;
        }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(_gatewayUrl);

        public async Task<string> GetRelayGrantAsync(string role, string supportId)
        {
            if (!IsConfigured || string.IsNullOrWhiteSpace(supportId)) return "";
            var envelope = await PostJsonAsync("relay_grant", new { role, supportId }).ConfigureAwait(false);
            if (!IsOk(envelope) || !envelope!.Value.TryGetProperty("grant", out var grant))
            {
                // No grant issued: the caller goes on without a relay grant.
                Serilog.Log.Debug("No relay grant was issued for {Role} {SupportId}.", role, supportId);
                return "";
            }
            return grant.GetString() ?? "";
        }

        #region Transport

        /// <summary>
        /// A simple query string kept in insertion order, with "action" first.
        /// The signature is computed over its canonical (sorted) form.
        /// </summary>
        private sealed class Query : List<KeyValuePair<string, string>>
        {
            public Query(string action) => Add(new KeyValuePair<string, string>("action", action));

            public Query With(string key, string? value)
            {
                if (!string.IsNullOrEmpty(value)) Add(new KeyValuePair<string, string>(key, value));
                return this;
            }

            public Query With(string key, int value) => With(key, value.ToString());

            public string ToUrlQuery()
            {
                var sb = new StringBuilder();
                foreach (var (key, value) in this)
                    sb.Append(sb.Length == 0 ? '?' : '&')
                      .Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value));
                return sb.ToString();
            }
        }

        private HttpRequestMessage BuildRequest(HttpMethod method, Query query, byte[]? body, string? contentType)
        {
            var request = new HttpRequestMessage(method, _gatewayUrl + query.ToUrlQuery());
            if (body != null)
            {
                var content = new ByteArrayContent(body);
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
                request.Content = content;
            }

            var timestamp = ApiSignature.CurrentTimestamp();
            var nonce = ApiSignature.NewNonce();
            var (secret, host, operatorId) = CredentialFor(query[0].Value);

            request.Headers.Add("X-Api-Timestamp", timestamp);
            request.Headers.Add("X-Api-Nonce", nonce);
            if (host != null) request.Headers.Add("X-Api-Host", host);
            if (operatorId != null) request.Headers.Add("X-Api-Operator", operatorId);
            request.Headers.Add("X-Api-Signature", ApiSignature.Compute(
                method.Method, timestamp, nonce, ApiSignature.CanonicalQuery(query),
                ApiSignature.HashBody(body), secret));
            return request;
        }

        /// <summary>
        /// Send one signed call. Returns the parsed JSON envelope, or null on
        /// any failure (it is already logged).
        /// </summary>
        private async Task<JsonElement?> SendAsync(HttpMethod method, Query query, byte[]? body = null, string? contentType = null)
        {
            var action = query[0].Value;

            if (!IsConfigured)
            {
                Serilog.Log.Debug("API call {Action} skipped: no API URL configured.", action);
                return null;
            }

            if (!TransportIsAllowed(action)) return null;

            try
            {
                using var request = BuildRequest(method, query, body, contentType);
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Serilog.Log.Warning("API {Action} returned HTTP {Status}: {Body}",
                        action, (int)response.StatusCode, Truncate(responseBody, 200));
                    return null;
                }

                using var doc = JsonDocument.Parse(responseBody);
                return doc.RootElement.Clone();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "API {Action} failed", action);
                return null;
            }
        }

        /// <summary>
        /// When policy requires https, refuses to send anything to a gateway
        /// address that does not use it, and logs the refusal so the
        /// misconfiguration shows.
        /// </summary>
        private bool TransportIsAllowed(string action)
        {
            if (GatewayTls.TransportAllowed(_gatewayUrl, SecurityPolicy.RequireHttps)) return true;

            Serilog.Log.Error(
                "API {Action} refused: policy requires https:// and this machine is configured for {Url}. Nothing will be reported until the address is changed.",
                action, _gatewayUrl);
            return false;
        }

        private Task<JsonElement?> GetAsync(Query query) => SendAsync(HttpMethod.Get, query);

        private Task<JsonElement?> PostJsonAsync(Query query, object payload)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(payload, ApiJson.Request);
            return SendAsync(HttpMethod.Post, query, body, "application/json; charset=utf-8");
        }

        private Task<JsonElement?> PostJsonAsync(string action, object payload) => PostJsonAsync(new Query(action), payload);

        private static bool IsOk(JsonElement? envelope)
            => envelope.HasValue && envelope.Value.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;

        /// <summary>Pull data[] out of a list response, or return an empty list.</summary>
        private static List<T> ReadList<T>(JsonElement? envelope)
        {
            if (!IsOk(envelope)) return new List<T>();
            if (!envelope!.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return new List<T>();
            try
            {
                return JsonSerializer.Deserialize<List<T>>(data.GetRawText(), ApiJson.Response) ?? new List<T>();
            }
            catch (JsonException ex)
            {
                Serilog.Log.Error(ex, "Could not parse API list payload of {Type}", typeof(T).Name);
                return new List<T>();
            }
        }

        private static string? Truncate(string? s, int max)
            => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "...";

        #endregion

        #region Machine calls

        public async Task<bool> SyncHostInfoAsync(HostSystemInfo info)
            => IsOk(await PostJsonAsync("sync", info).ConfigureAwait(false));

        public async Task<bool> SyncSoftwareInventoryAsync(string hostname, List<SoftwareInfo> software)
            => IsOk(await PostJsonAsync("software", new { hostname, software }).ConfigureAwait(false));

        public async Task<bool> WriteLogsBatchAsync(List<LogEntry> logs)
        {
            if (logs == null || logs.Count == 0) return true;
            return IsOk(await PostJsonAsync("logs", logs).ConfigureAwait(false));
        }

        public async Task<bool> SetSupportStatusAsync(string hostname, bool isRequesting)
            => IsOk(await PostJsonAsync("help", new { hostname, isRequesting }).ConfigureAwait(false));

        #endregion

        #region Operator calls

        public async Task<List<HostInfo>> GetHostsAsync()
            => ReadList<HostInfo>(await GetAsync(new Query("hosts")).ConfigureAwait(false));

        public async Task<List<SoftwareInfo>> GetHostSoftwareAsync(string hostname)
            => ReadList<SoftwareInfo>(await GetAsync(new Query("host_software").With("hostname", hostname)).ConfigureAwait(false));

        public async Task<List<LogEntry>> GetLogsAsync(string? hostname = null, int limit = 100)
            => ReadList<LogEntry>(await GetAsync(new Query("host_logs").With("limit", limit).With("hostname", hostname)).ConfigureAwait(false));

        public async Task<ConnectResult> ConnectAsync(string supportId, string password)
        {
            var envelope = await PostJsonAsync("connect", new { supportId, password }).ConfigureAwait(false);
            if (envelope == null) return new ConnectResult { Success = false, Message = "Cannot reach the server." };

            var root = envelope.Value;
            return new ConnectResult
            {
                Success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True,
                Message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                TargetIp = root.TryGetProperty("targetIp", out var t) ? t.GetString() ?? "" : "",
                SessionId = root.TryGetProperty("sessionId", out var id) && id.TryGetInt32(out var n) ? n : 0,
                SessionToken = root.TryGetProperty("sessionToken", out var tok) ? tok.GetString() ?? "" : "",
                CertThumbprint = root.TryGetProperty("certThumbprint", out var tp) ? tp.GetString() ?? "" : ""
            };
        }

        public async Task EndSessionAsync(int sessionId)
        {
            if (sessionId <= 0) return;
            await PostJsonAsync("session_end", new { sessionId }).ConfigureAwait(false);
        }

        /// <summary>
        /// Hand the gateway the record of a finished support session.
        /// </summary>
        public async Task ReportSessionAuditAsync(string hostId, ElraVel.Engine.SessionAudit audit)
        {
            if (!IsConfigured || audit is null) return;
            await PostJsonAsync("session_audit", new
            {
                hostId,
                supporterPcName = audit.ViewerName,
                supporterIp = audit.ViewerAddress,
                controlGranted = audit.ControlAllowed,
                startTime = audit.StartedUtc.ToString("yyyy-MM-ddTHH:mm:ss"),
                endTime = (audit.EndedUtc ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss"),
                endReason = (audit.EndReason ?? ElraVel.Engine.SessionEndReason.Disconnected).ToString(),
                filesReceived = audit.FilesReceived,
                bytesReceived = audit.BytesReceived,
                keysInjected = audit.KeystrokeCount,
                clicksInjected = audit.ClickCount,
                summary = audit.ToAuditText()
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Ask the gateway whether the token a supporter presented is genuinely
        /// bound to this session on this host.
        /// </summary>
        public async Task<SessionTokenCheck> VerifySessionTokenAsync(string token, string hostname)
        {
            var envelope = await PostJsonAsync("session_verify", new { token, hostname }).ConfigureAwait(false);
            // Server unreachable -> report Unavailable so the caller can decide,
            // rather than a flat Rejected.
            if (envelope == null) return SessionTokenCheck.Unavailable;

            var root = envelope.Value;
            var accepted = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            if (!accepted) return SessionTokenCheck.Rejected;

            var requester = root.TryGetProperty("requester", out var r) ? r.GetString() ?? "" : "";
            return SessionTokenCheck.Accepted(requester);
        }

        public async Task UploadSnapshotAsync(int sessionId, string hostId, byte[] jpeg)
        {
            if (!IsConfigured || jpeg.Length == 0) return;
            try
            {
                var query = new Query("snapshot").With("sessionId", sessionId).With("hostId", hostId);
                if (IsOk(await SendAsync(HttpMethod.Post, query, jpeg, "image/jpeg").ConfigureAwait(false)))
                    Serilog.Log.Information("Session snapshot uploaded.");
                else
                    Serilog.Log.Warning("Snapshot upload was not accepted.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Snapshot upload failed");
            }
        }

        public async Task SetAccessRequestAsync(string hostname, string requester, string reason, string tokenHash)
            => await PostJsonAsync("access_request", new { hostname, requester, reason, tokenHash }).ConfigureAwait(false);

        public async Task<AccessStatus> GetAccessStatusAsync(string hostname)
        {
            var envelope = await GetAsync(new Query("access_status").With("hostname", hostname)).ConfigureAwait(false);
            if (!IsOk(envelope) || !envelope!.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return AccessStatus.None;

            var status = data.TryGetProperty("status", out var s) ? s.GetString() ?? "none" : "none";
            var requester = data.TryGetProperty("requester", out var r) ? r.GetString() ?? "" : "";
            var reason = data.TryGetProperty("reason", out var rs) ? rs.GetString() ?? "" : "";
            var thumb = data.TryGetProperty("certThumbprint", out var t) ? t.GetString() ?? "" : "";
            return new AccessStatus(status, requester, reason, thumb);
        }

        public async Task SetAccessResponseAsync(string hostname, string status)
            => await PostJsonAsync("access_respond", new { hostname, status }).ConfigureAwait(false);

        public async Task ClearAccessRequestAsync(string hostname)
            => await PostJsonAsync("access_clear", new { hostname }).ConfigureAwait(false);

        public async Task<UpdateManifest?> GetUpdateManifestAsync()
        {
            var envelope = await GetAsync(new Query("update_manifest")).ConfigureAwait(false);
            if (!IsOk(envelope) || !envelope!.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return null;
            try
            {
                return JsonSerializer.Deserialize<UpdateManifest>(data.GetRawText(), ApiJson.Response);
            }
            catch (JsonException ex)
            {
                Serilog.Log.Error(ex, "Update manifest could not be parsed");
                return null;
            }
        }

        public async Task<bool> TestConnectionAsync()
            => IsOk(await GetAsync(new Query("ping")).ConfigureAwait(false));

        #endregion
    }
}
