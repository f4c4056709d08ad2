/*
 * Holds a Bungie OAuth token as returned by the token endpoint. JsonPropertyName maps its
 * snake_case fields, and the lifetimes are in seconds, as OAuth sends them.
 */
using System.Text.Json.Serialization;

namespace Lorritec.RichPresence.App.Models;

/// <summary>
/// The answer of Bungie's OAuth token endpoint.
/// </summary>
internal sealed class BungieTokenData
{
    /// <summary>
    /// Defaults to empty, and RequestTokenAsync accepts a token only when this is not blank.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = "";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }

    [JsonPropertyName("membership_id")]
    public string? MembershipId { get; set; }
}
