/*
 * Turns a character class name, in Italian or English, into a Discord asset key by substring
 * match. It checks Titan, then Hunter, then Warlock, and falls back to destinylogo when none
 * matches; for example, "Stregone" gives warlock.
 */
namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// Maps Destiny values to the image keys uploaded to the Discord application.
/// </summary>
internal static class DestinyDiscordAssetMapper
{
    public static string GetClassAssetKey(string className)
    {
        // Matching ignores case, so "TITANO" also gives titan.
        if (className.Contains("Titano", StringComparison.OrdinalIgnoreCase) ||
            className.Contains("Titan", StringComparison.OrdinalIgnoreCase))
        {
            return "titan";
        }

        if (className.Contains("Cacciatore", StringComparison.OrdinalIgnoreCase) ||
            className.Contains("Hunter", StringComparison.OrdinalIgnoreCase))
        {
            return "hunter";
        }

        if (className.Contains("Stregone", StringComparison.OrdinalIgnoreCase) ||
            className.Contains("Warlock", StringComparison.OrdinalIgnoreCase))
        {
            return "warlock";
        }

        return "destinylogo";
    }
}
