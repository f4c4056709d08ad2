/*
 * Builds the presence text for the player's current activity. Format first gets a category from
 * the classifier. A single known orbit hash short-circuits to fixed text. Otherwise it picks a
 * place and an activity name, preferring display fields over technical ones. BuildDetails joins
 * category and place, BuildState keeps the activity name only when it adds something new, and
 * BuildActivityLabel merges the two. Build trims everything and adds the class asset key and a
 * class/light caption. All helpers are static and share no state, and duplicate checks go through
 * a normalizer that ignores articles, spacing and punctuation.
 */
using System;
using System.Text.RegularExpressions;

namespace Lorritec.RichPresence.App.Services;

internal sealed class DestinyPresenceFormatterService
{
    private const string Separator = " • ";

    public DestinyPresenceData Format(
        DestinyPresenceContext context,
        string className,
        int light)
    {
        string category = DestinyActivityClassifier.GetCategory(
            context.ActivityModeType,
            context.TechnicalModeName,
            context.TechnicalActivityName,
            context.TechnicalActivityTypeName);

        // The with expression yields a copy carrying the category, so only this method's local
        // context changes and the caller's value stays as passed.
        context = context with
        {
            PresenceCategory = category
        };

        // Orbit bypasses all place and activity lookups: state is empty, and the fixed orbit text
        // also serves as details, label and category.
        if (IsOrbit(context))
        {
            return Build(
                "In orbita...",
                "",
                "In orbita...",
                context,
                className,
                light,
                "In orbita...");
        }

        // CleanCategory never returns blank, so BuildDetails below always starts from a real
        // category and its "Destiny 2" branch is not reached from here.
        string safeCategory =
            CleanCategory(category);

        string placeName =
            GetDisplayPlace(context);

        string activityName =
            GetDisplayActivityName(context);

        string details =
            BuildDetails(safeCategory, placeName);

        string state =
            BuildState(activityName, safeCategory, placeName, details);

        string activityLabel =
            BuildActivityLabel(details, state);

        return Build(
            details,
            state,
            activityLabel,
            context,
            className,
            light,
            safeCategory);
    }

    private static DestinyPresenceData Build(
        string details,
        string state,
        string activityLabel,
        DestinyPresenceContext context,
        string className,
        int light,
        string category)
    {
        // Every text field is trimmed, and null becomes "". A blank category falls back to
        // "Attività", so the last field is never empty.
        return new DestinyPresenceData(
            Clean(details),
            Clean(state),
            Clean(activityLabel),
            "logo",
            DestinyDiscordAssetMapper.GetClassAssetKey(className),
            $"{className} · Potere {light}",
            string.IsNullOrWhiteSpace(category)
                ? "Attività"
                : category);
    }

    private static string BuildDetails(
        string category,
        string placeName)
    {
        category = Clean(category);
        placeName = Clean(placeName);

        if (string.IsNullOrWhiteSpace(category))
        {
            if (!string.IsNullOrWhiteSpace(placeName))
                return placeName;

            return "Destiny 2";
        }

        if (string.IsNullOrWhiteSpace(placeName))
            return category;

        // For example, category "Assalto" and place "L'Assalto" both normalize to "assalto", so
        // details is just "Assalto" rather than a repeated pair.
        if (AreEquivalent(category, placeName))
            return category;

        // For example, "Assalto" and "Nessus" give "Assalto • Nessus".
        return category + Separator + placeName;
    }

    private static string BuildState(
        string activityName,
        string category,
        string placeName,
        string details)
    {
        activityName =
            Clean(activityName);

        // Blank names and placeholder names such as "Activity 123456" produce no state line.
        if (string.IsNullOrWhiteSpace(activityName) ||
            IsRawActivityFallback(activityName))
        {
            return "";
        }

        if (AreEquivalent(activityName, category))
            return "";

        if (AreEquivalent(activityName, placeName))
            return "";

        // Comparing against the joined details also drops a name that matches the whole "category
        // • place" text once separators and spaces are stripped.
        if (AreEquivalent(activityName, details))
            return "";

        return activityName;
    }

    private static string BuildActivityLabel(
        string details,
        string state)
    {
        details = Clean(details);
        state = Clean(state);

        // This placeholder only appears when both inputs are blank, which Format's own path does
        // not produce, since details is never blank there.
        if (string.IsNullOrWhiteSpace(details) &&
            string.IsNullOrWhiteSpace(state))
            return "Attività non rilevata";

        if (string.IsNullOrWhiteSpace(state))
            return details;

        if (string.IsNullOrWhiteSpace(details))
            return state;

        return details + " · " + state;
    }

    private static string CleanCategory(
        string category)
    {
        category =
            Clean(category);

        if (!string.IsNullOrWhiteSpace(category))
            return category;

        return "Attività";
    }

    private static string GetDisplayPlace(
        DestinyPresenceContext context)
    {
        // Priority is display place, display destination, technical place, then technical
        // destination, and the first non-blank value wins.
        string candidate =
            FirstNonEmpty(
                context.DisplayPlaceName,
                context.DisplayDestinationName,
                context.TechnicalPlaceName,
                context.TechnicalDestinationName);

        candidate =
            Clean(candidate);

        // A blank candidate also counts as a fallback here, so blank and placeholder places both
        // end up as "".
        if (!IsRawActivityFallback(candidate))
            return candidate;

        return "";
    }

    private static string GetDisplayActivityName(
        DestinyPresenceContext context)
    {
        string candidate =
            FirstNonEmpty(
                context.DisplayActivityName,
                context.TechnicalActivityName);

        candidate =
            Clean(candidate);

        if (string.IsNullOrWhiteSpace(candidate))
            return "";

        if (IsRawActivityFallback(candidate))
            return "";

        return candidate;
    }

    private static bool IsOrbit(
        DestinyPresenceContext context)
    {
        return IsKnownOrbitHash(context.ActivityHash);
    }

    private static bool IsKnownOrbitHash(
        long activityHash)
    {
        // Only this exact hash counts as orbit; any other value goes through normal formatting.
        return activityHash == 82913930L;
    }

    private static bool IsRawActivityFallback(
        string value)
    {
        value =
            Clean(value);

        if (string.IsNullOrWhiteSpace(value))
            return true;

        // This matches a bare label of at least four digits, such as "Activity 1234" or "attività
        // 98765", but not "Activity 123" or text that has extra words.
        return Regex.IsMatch(
            value,
            @"^\s*(Attività|Activity)\s+\d{4,}\s*$",
            RegexOptions.IgnoreCase);
    }

    private static bool AreEquivalent(
        string left,
        string right)
    {
        string normalizedLeft =
            NormalizeForCompare(left);

        string normalizedRight =
            NormalizeForCompare(right);

        // Blank values are never equivalent, so an empty place or category cannot suppress a real
        // name.
        if (string.IsNullOrWhiteSpace(normalizedLeft) ||
            string.IsNullOrWhiteSpace(normalizedRight))
        {
            return false;
        }

        return normalizedLeft.Equals(
            normalizedRight,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeForCompare(
        string value)
    {
        value =
            Clean(value).ToLowerInvariant();

        // Articles are removed before spaces because each pattern needs its trailing space, e.g.
        // "The Tower" becomes "tower". Removals match anywhere in the text, not only at word
        // starts.
        value =
            value.Replace("the ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("la ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("il ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("lo ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("gli ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("le ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("l'", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("-", "", StringComparison.OrdinalIgnoreCase)
                .Replace("_", "", StringComparison.OrdinalIgnoreCase)
                .Replace(":", "", StringComparison.OrdinalIgnoreCase)
                .Replace("·", "", StringComparison.OrdinalIgnoreCase)
                .Replace("•", "", StringComparison.OrdinalIgnoreCase)
                .Replace("(", "", StringComparison.OrdinalIgnoreCase)
                .Replace(")", "", StringComparison.OrdinalIgnoreCase);

        return value;
    }

    private static string FirstNonEmpty(
        params string[] values)
    {
        foreach (string value in values)
        {
            // Returns the trimmed first non-blank value, or "" when every value is null or
            // whitespace.
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return "";
    }

    private static string Clean(
        string value)
    {
        // Callers rely on this never returning null, so string operations after it need no null
        // checks.
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();

        return "";
    }
}
