/*
 * Picks an Italian activity family for the presence from the activity's mode type, then falls back
 * to matching English words in its technical names. The first match wins at every step.
 */
namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// Names the Italian activity family: first by Bungie's DestinyActivityModeType number, then by
/// English words in the technical mode, type and activity names. "" when nothing fits.
/// </summary>
internal static class DestinyActivityClassifier
{
    /// <summary>
    /// These mode type numbers count as Crucible; the first arm of GetCategory's switch checks this
    /// set before the single-number arms.
    /// </summary>
    private static readonly HashSet<int> CrucibleModeTypes = new()
    {
        5, 10, 12, 15, 19, 25, 31, 32, 37, 38, 39, 41, 42, 43, 44, 45, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57,
        59, 60, 61, 62, 65, 68, 69, 70, 71, 72, 73, 74, 80, 81, 84, 88, 89, 90, 91
    };

    /// <summary>
    /// Order matters: each name is tested against these words from top to bottom, so a name
    /// containing both Nightfall and Strike gives Cala la Notte.
    /// </summary>
    private static readonly (string Word, string Category)[] CategoryWords =
    {
        ("Crucible", "Crogiolo"),
        ("Iron Banner", "Crogiolo"),
        ("Trials", "Crogiolo"),
        ("Gambit", "Azzardo"),
        ("Raid", "Incursione"),
        ("Dungeon", "Segrete"),
        ("Nightfall", "Cala la Notte"),
        ("Strike", "Assalto"),
        ("Lost Sector", "Settore perduto"),
        ("Patrol", "Pattuglia"),
        ("Explore", "Pattuglia"),
        ("Story", "Storia"),
        ("Campaign", "Storia"),
        ("Tower", "Torre"),
        ("Social", "Torre")
    };

    public static string GetCategory(
        int activityModeType,
        string? technicalModeName,
        string? technicalActivityName,
        string? technicalActivityTypeName)
    {
        var byModeType = activityModeType switch
        {
            _ when CrucibleModeTypes.Contains(activityModeType) => "Crogiolo",
            63 or 75 => "Azzardo",
            4 => "Incursione",
            82 => "Segrete",
            16 or 17 or 46 or 47 => "Cala la Notte",
            3 or 18 => "Assalto",
            87 => "Settore perduto",
            6 => "Pattuglia",
            2 => "Storia",
            40 => "Torre",
            _ => null
        };

        if (byModeType is not null)
        {
            return byModeType;
        }

        // Names are tried mode first, then activity type, then activity, and null names are
        // skipped. For example, mode type 0 with a null mode name and the type name "Strike" gives
        // Assalto.
        foreach (var name in new[] { technicalModeName, technicalActivityTypeName, technicalActivityName })
        {
            foreach (var (word, category) in CategoryWords)
            {
                if (name is not null && name.Contains(word, StringComparison.OrdinalIgnoreCase))
                {
                    return category;
                }
            }
        }

        return "";
    }
}
