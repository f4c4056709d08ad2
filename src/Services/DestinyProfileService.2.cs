using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorritec.RichPresence.App.Services;

internal sealed record DestinyProfileSummary(
    string DisplayName,
    int MembershipType,
    string MembershipId,
    string? CharacterId,
    string ClassName,
    int Light,
    DateTimeOffset? LastPlayedUtc,
    long CurrentActivityHash,
    int CurrentActivityModeType,
    long CurrentActivityModeHash,
    DateTimeOffset? CurrentActivityStartedUtc,
    string? CurrentActivityName,
    string? CurrentActivityModeName,
    string? CurrentActivityTypeName,
    string? CurrentPlaceName,
    string? CurrentDestinationName,
    DestinyPresenceData Presence,
    string? TrackingRequestId);

internal sealed record ClanMembershipResult(bool Success, bool IsMember, string Message, string? ClanName, string? UserDisplayName)
{
    public static ClanMembershipResult Ok(bool isMember, string message, string? clanName, string? userDisplayName)
        => new(true, isMember, message, clanName, userDisplayName);

    /// <summary>
    /// IsMember is always false on failure, so it cannot tell "not a member" from "check failed".
    /// Read Success first.
    /// </summary>
    public static ClanMembershipResult Fail(string message, string? userDisplayName = null)
        => new(false, false, message, null, userDisplayName);
}

/// <summary>
/// Only Ok sets Summary. Sync and Fail leave it null.
/// </summary>
internal sealed record DestinyProfileResult(bool Success, string Message, DestinyProfileSummary? Summary, bool SyncPending = false)
{
    public static DestinyProfileResult Ok(DestinyProfileSummary summary)
        => new(true, "Profilo Destiny letto correttamente.", summary);

    /// <summary>
    /// Not a success, but SyncPending is set so callers can tell a pending sync from a hard
    /// failure. Summary is always null here.
    /// </summary>
    public static DestinyProfileResult Sync(string message)
        => new(false, message, null, true);

    public static DestinyProfileResult Fail(string message)
        => new(false, message, null, false);
}
