/*
 * Plain data classes for the two backend answers, filled by ReadFromJsonAsync in
 * BackendApiService. Its web defaults match camelCase JSON names to these properties regardless of
 * case.
 */
namespace Lorritec.RichPresence.App.Models;

/// <summary>
/// Answer of the backend's api/profile/summary.
/// </summary>
internal sealed class BackendProfileResponse
{
    public bool SyncPending { get; set; }
    public string? SyncReason { get; set; }
    public string? TrackingRequestId { get; set; }
    /// <summary>
    /// Each part is nullable, so an object absent from the JSON leaves its property null rather
    /// than failing.
    /// </summary>
    public BackendMembership? Membership { get; set; }
    public BackendCharacter? Character { get; set; }
    public BackendActivity? Activity { get; set; }
}

internal sealed class BackendMembership
{
    public string? DisplayName { get; set; }
    public int MembershipType { get; set; }
    public string? MembershipId { get; set; }
}

internal sealed class BackendCharacter
{
    public string? CharacterId { get; set; }
    public string? ClassName { get; set; }
    public int ClassType { get; set; }
    public int Light { get; set; }
    /// <summary>
    /// Dates stay as the strings the backend sends; nothing here parses them.
    /// </summary>
    public string? DateLastPlayed { get; set; }
}

internal sealed class BackendActivity
{
    /// <summary>
    /// Manifest hashes are kept as long, the same type DestinyManifestService uses to look
    /// definitions up.
    /// </summary>
    public long CurrentActivityHash { get; set; }
    public int CurrentActivityModeType { get; set; }
    public long CurrentActivityModeHash { get; set; }
    public string? DateActivityStarted { get; set; }
}

/// <summary>
/// Answer of the backend's api/clan/verify.
/// </summary>
internal sealed class BackendClanResponse
{
    public bool IsMember { get; set; }
    public BackendGroup? MatchedGroup { get; set; }
    public BackendMembership? Membership { get; set; }
}

internal sealed class BackendGroup
{
    public string? Name { get; set; }
}
