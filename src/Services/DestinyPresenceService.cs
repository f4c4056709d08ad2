/*
 * Defines two immutable records: one pairs an activity's hashes with technical and display names
 * for activity, mode, type, place and destination, and the other holds finished presence text,
 * image keys and category.
 */
namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// PresenceCategory is the only string parameter declared non-nullable; every name parameter may be
/// null.
/// </summary>
internal sealed record DestinyPresenceContext(
    long ActivityHash,
    string? TechnicalActivityName,
    string? DisplayActivityName,
    string? TechnicalActivityDescription,
    string? DisplayActivityDescription,
    long ActivityTypeHash,
    int ActivityModeType,
    long ActivityModeHash,
    string? TechnicalModeName,
    string? DisplayModeName,
    string? TechnicalActivityTypeName,
    string? DisplayActivityTypeName,
    long PlaceHash,
    string? TechnicalPlaceName,
    string? DisplayPlaceName,
    long DestinationHash,
    string? TechnicalDestinationName,
    string? DisplayDestinationName,
    bool IsPvp,
    string PresenceCategory
);

/// <summary>
/// All seven members are non-nullable strings, and record equality compares all of them by value.
/// </summary>
internal sealed record DestinyPresenceData(
    string Details,
    string State,
    string ActivityLabel,
    string LargeImageKey,
    string SmallImageKey,
    string SmallImageText,
    string Category
);
