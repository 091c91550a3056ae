using System.Text.Json;

namespace ElraVel.Core;

/// <summary>
/// How bodies cross the wire to the gateway: requests are written camelCase, and answers are read
/// case-insensitively, since the gateway's names are camelCase and ours are PascalCase.
/// </summary>
public static class ApiJson
{
    public static readonly JsonSerializerOptions Request = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static readonly JsonSerializerOptions Response = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
