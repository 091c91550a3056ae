using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElraVel.Core;

/// <summary>
/// A sign-up code carrying the server URL and the shared secret, so a new install is one paste
/// rather than two.
/// </summary>
/// <remarks>
/// A bearer token: anyone who holds it has the server URL and the secret. Treat it that way.
/// </remarks>
public readonly record struct JoinCode(string ServerUrl, string Secret)
{
    /// <summary>The prefix every code starts with, and the only way a pasted line is recognised as one.</summary>
    public const string Prefix = "PD1.";

    public static bool TryParse(string? text, out JoinCode code, out JoinCodeProblem problem)
    {
        code = default;
        var t = (text ?? "").Trim().Trim('"', '\'', '.', ' ', '\r', '\n', '\t');
        if (t.Length == 0) { problem = JoinCodeProblem.Empty; return false; }
        if (!t.StartsWith(Prefix, StringComparison.Ordinal)) { problem = JoinCodeProblem.NotACode; return false; }

        string url, secret;
        try
        {
            using var doc = JsonDocument.Parse(FromBase64Url(RemoveWhitespace(t[Prefix.Length..])));
            url = doc.RootElement.TryGetProperty("u", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString()!.Trim() : "";
            secret = doc.RootElement.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString()!.Trim() : "";
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            problem = JoinCodeProblem.Damaged; return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        { problem = JoinCodeProblem.BadAddress; return false; }
        if (secret.Length == 0) { problem = JoinCodeProblem.NoSecret; return false; }

        code = new JoinCode(url, secret);
        problem = JoinCodeProblem.None;
        return true;
    }

    public static string Build(string serverUrl, string secret)
    {
        var json = JsonSerializer.Serialize(new { u = serverUrl, s = secret },
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string body)
    {
        var b = body.Replace('-', '+').Replace('_', '/');
        switch (b.Length % 4)
        {
            case 2: b += "=="; break;
            case 3: b += "="; break;
            case 1: throw new FormatException("not base64url");
        }
        return Convert.FromBase64String(b);
    }

    /// <summary>Strips whitespace, so a code that was wrapped across lines still parses.</summary>
    private static string RemoveWhitespace(string text)
    {
        var b = new StringBuilder(text.Length);
        foreach (var c in text) if (!char.IsWhiteSpace(c)) b.Append(c);
        return b.ToString();
    }
}
