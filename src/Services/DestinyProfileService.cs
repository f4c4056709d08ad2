/*
 * Builds a Destiny 2 profile summary and Discord-style presence data for the signed-in Bungie
 * account, and checks clan membership. Each public call first gets a usable OAuth token from the
 * token store, refreshing it through the OAuth client when only the refresh token is still valid.
 * The access token is sent to the backend API. Its response is checked and turned into a
 * DestinyProfileSummary. When an activity hash is present, the summary is enriched with names
 * resolved from manifest definitions and a presence formatted from them. Outcomes are reported
 * through result records that carry a message, with a separate state for a backend sync still in
 * progress.
 */
using Lorritec.RichPresence.App.Models;

namespace Lorritec.RichPresence.App.Services;

internal sealed class DestinyProfileService
{
    private readonly SecureTokenStoreService _tokenStore;
    private readonly BungieOAuthClientService _oauthClient;
    private readonly BackendApiService _backendApi;
    private readonly DestinyManifestService _manifestService;
    private readonly DestinyPresenceFormatterService _presenceFormatter;

    public DestinyProfileService(SecureTokenStoreService tokenStore, BungieOAuthClientService oauthClient)
    {
        _tokenStore = tokenStore;
        _oauthClient = oauthClient;
        // The backend, manifest and formatter services are created here with new rather than
        // passed in, so each instance of this service holds its own copies of them.
        _backendApi = new BackendApiService();
        _manifestService = new DestinyManifestService();
        _presenceFormatter = new DestinyPresenceFormatterService();
    }

    /// <summary>
    /// The optional session start is passed unchanged to the backend. The result is Fail when there
    /// is no token, the backend call fails, or membership or character is missing. It is Sync when
    /// the backend reports a pending sync, and Ok otherwise.
    /// </summary>
    public async Task<DestinyProfileResult> GetProfileSummaryAsync(DateTimeOffset? sessionStartedAtUtc = null)
    {
        var token = await EnsureUsableTokenAsync();
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return DestinyProfileResult.Fail("Account Bungie non collegato o sessione scaduta.");
        }

        var backendResult = await _backendApi.GetProfileSummaryAsync(token.AccessToken, sessionStartedAtUtc);
        if (!backendResult.Success || backendResult.Response is null)
        {
            return DestinyProfileResult.Fail(backendResult.Message);
        }

        var backendProfile = backendResult.Response;
        // This is checked before membership and character, so a pending sync with an incomplete
        // profile yields Sync rather than Fail.
        if (backendProfile.SyncPending)
        {
            AppDiagnosticsService.WriteVerbose($"CLIENT TRACKING | BACKEND SYNC | req={backendProfile.TrackingRequestId ?? "n/a"} | reason={backendProfile.SyncReason ?? "n/a"}");
            return DestinyProfileResult.Sync("Sincronizzazione profilo Destiny in corso.");
        }

        if (backendProfile.Membership is null)
        {
            return DestinyProfileResult.Fail("Risposta backend senza membership.");
        }

        if (backendProfile.Character is null)
        {
            return DestinyProfileResult.Fail("Risposta backend senza personaggio.");
        }

        var activity = backendProfile.Activity ?? new BackendActivity();
        // Missing or unparseable dates become null instead of failing the whole summary.
        var dateLastPlayed = TryParseUtc(backendProfile.Character.DateLastPlayed);
        var currentActivityStartedAt = TryParseUtc(activity.DateActivityStarted);

        // A non-blank class name from the backend wins and is trimmed. Only a blank one falls back
        // to the numeric class type, e.g. ClassType 1 with no name gives "Cacciatore".
        var className = !string.IsNullOrWhiteSpace(backendProfile.Character.ClassName)
            ? backendProfile.Character.ClassName.Trim()
            : ClassTypeToName(backendProfile.Character.ClassType);

        // Both branches below replace this presence, so it only fills the record until the
        // with-expressions run.
        var presence = new DestinyPresenceData(
            Details: "Destiny 2",
            State: string.Empty,
            ActivityLabel: "Destiny 2",
            LargeImageKey: "logo",
            SmallImageKey: DestinyDiscordAssetMapper.GetClassAssetKey(className),
            SmallImageText: $"{className} · Potere {backendProfile.Character.Light}",
            Category: "Destiny 2");

        // The activity name fields start empty and are filled only in the activity branch. Null
        // membership and character IDs become empty strings.
        var summary = new DestinyProfileSummary(
            DisplayName: string.IsNullOrWhiteSpace(backendProfile.Membership.DisplayName) ? "Account Destiny" : backendProfile.Membership.DisplayName,
            MembershipType: backendProfile.Membership.MembershipType,
            MembershipId: backendProfile.Membership.MembershipId ?? "",
            CharacterId: backendProfile.Character.CharacterId ?? "",
            ClassName: className,
            Light: backendProfile.Character.Light,
            LastPlayedUtc: dateLastPlayed,
            CurrentActivityHash: activity.CurrentActivityHash,
            CurrentActivityModeType: activity.CurrentActivityModeType,
            CurrentActivityModeHash: activity.CurrentActivityModeHash,
            CurrentActivityStartedUtc: currentActivityStartedAt,
            CurrentActivityName: "",
            CurrentActivityModeName: "",
            CurrentActivityTypeName: "",
            CurrentPlaceName: "",
            CurrentDestinationName: "",
            Presence: presence,
            TrackingRequestId: backendProfile.TrackingRequestId ?? "");

        // A positive hash means a current activity to resolve. Zero or a negative hash is shown as
        // the menu or loading screen.
        if (summary.CurrentActivityHash > 0)
        {
            var context = await BuildPresenceContextAsync(summary);
            var formatted = _presenceFormatter.Format(context, summary.ClassName, summary.Light);
            // Mode type and hash are overwritten with the context's values, which use the
            // manifest's direct mode when the backend sent zero.
            summary = summary with
            {
                CurrentActivityName = context.DisplayActivityName,
                CurrentActivityModeType = context.ActivityModeType,
                CurrentActivityModeHash = context.ActivityModeHash,
                CurrentActivityModeName = context.DisplayModeName,
                CurrentActivityTypeName = context.DisplayActivityTypeName,
                CurrentPlaceName = context.DisplayPlaceName,
                CurrentDestinationName = context.DisplayDestinationName,
                Presence = formatted
            };
        }
        else
        {
            var menuPresence = new DestinyPresenceData(
                Details: "Menu Destiny 2",
                State: "Selezione personaggio o caricamento",
                ActivityLabel: "Menu Destiny 2",
                LargeImageKey: "logo",
                SmallImageKey: DestinyDiscordAssetMapper.GetClassAssetKey(summary.ClassName),
                SmallImageText: $"{summary.ClassName} · Potere {summary.Light}",
                Category: "Menu");

            summary = summary with { Presence = menuPresence };
        }

        return DestinyProfileResult.Ok(summary);
    }


    public Task PrewarmManifestCacheAsync()
    {
        // Delegates to the manifest service so definitions can be loaded before the first profile
        // lookup needs them.
        return _manifestService.PrewarmAsync();
    }

    /// <summary>
    /// Uses the same token path as the profile lookup. A non-member is still Ok with Success true;
    /// only IsMember and the message differ.
    /// </summary>
    public async Task<ClanMembershipResult> CheckClanMembershipAsync()
    {
        var token = await EnsureUsableTokenAsync();
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return ClanMembershipResult.Fail("Account Bungie non collegato o sessione scaduta.", null);
        }

        var result = await _backendApi.VerifyClanAsync(token.AccessToken);
        if (!result.Success || result.Response is null)
        {
            return ClanMembershipResult.Fail(result.Message, null);
        }

        var response = result.Response;
        // A missing matched group or membership leaves the clan or display name null instead of
        // failing.
        var clanName = response.MatchedGroup?.Name;
        var displayName = response.Membership?.DisplayName;
        return ClanMembershipResult.Ok(
            response.IsMember,
            response.IsMember ? "Membro clan verificato." : "Account non autorizzato: clan non corrispondente.",
            clanName,
            displayName);
    }

    /// <summary>
    /// Loads the activity's technical and display definitions, then looks up the mode, type, place
    /// and destination definitions only for hashes above zero. Each value prefers the technical
    /// definition, then the display one, then a placeholder.
    /// </summary>
    private async Task<DestinyPresenceContext> BuildPresenceContextAsync(DestinyProfileSummary summary)
    {
        var definitions = await _manifestService.GetActivityDefinitionPairAsync(summary.CurrentActivityHash);
        var technical = definitions?.Technical;
        var display = definitions?.Display;

        // With no definition found, hash 123 gives "Activity 123" as the technical name and
        // "Attività 123" as the display name.
        var technicalActivityName = technical?.Name ?? $"Activity {summary.CurrentActivityHash}";
        var displayActivityName = display?.Name ?? $"Attività {summary.CurrentActivityHash}";
        var technicalActivityDescription = technical?.Description ?? "";
        var displayActivityDescription = display?.Description ?? technicalActivityDescription;
        // A zero here means neither definition had the hash, and it skips the matching lookup
        // below.
        var placeHash = technical?.PlaceHash ?? display?.PlaceHash ?? 0;
        var destinationHash = technical?.DestinationHash ?? display?.DestinationHash ?? 0;
        var activityTypeHash = technical?.ActivityTypeHash ?? display?.ActivityTypeHash ?? 0;
        var directModeHash = technical?.DirectActivityModeHash ?? display?.DirectActivityModeHash ?? 0;
        var directModeType = technical?.DirectActivityModeType ?? display?.DirectActivityModeType ?? 0;

        // A positive mode hash from the backend wins over the activity's direct mode. For example,
        // backend 0 and direct 555 resolves to 555.
        var modeHash = summary.CurrentActivityModeHash > 0 ? summary.CurrentActivityModeHash : directModeHash;
        var modeDefinition = modeHash > 0
            ? await _manifestService.GetNamedDefinitionPairAsync("DestinyActivityModeDefinition", modeHash)
            : null;

        var typeDefinition = activityTypeHash > 0
            ? await _manifestService.GetNamedDefinitionPairAsync("DestinyActivityTypeDefinition", activityTypeHash)
            : null;

        // With no mode definition, the activity type's name stands in as the mode name. Display
        // names fall back to technical ones when the display definition is missing.
        var technicalModeName = modeDefinition?.Technical.Name ?? typeDefinition?.Technical.Name ?? "";
        var displayModeName = modeDefinition?.Display.Name ?? typeDefinition?.Display.Name ?? technicalModeName;
        var technicalActivityTypeName = typeDefinition?.Technical.Name ?? "";
        var displayActivityTypeName = typeDefinition?.Display.Name ?? technicalActivityTypeName;

        var placeDefinition = placeHash > 0
            ? await _manifestService.GetNamedDefinitionPairAsync("DestinyPlaceDefinition", placeHash)
            : null;

        var destinationDefinition = destinationHash > 0
            ? await _manifestService.GetNamedDefinitionPairAsync("DestinyDestinationDefinition", destinationHash)
            : null;
        // The place name falls back to the destination name when no place definition resolved.
        var technicalPlaceName = placeDefinition?.Technical.Name ?? destinationDefinition?.Technical.Name ?? "";
        var displayPlaceName = placeDefinition?.Display.Name ?? destinationDefinition?.Display.Name ?? technicalPlaceName;
        var technicalDestinationName = destinationDefinition?.Technical.Name ?? "";
        var displayDestinationName = destinationDefinition?.Display.Name ?? technicalDestinationName;

        var resolvedModeType = summary.CurrentActivityModeType > 0 ? summary.CurrentActivityModeType : directModeType;
        // The classifier is given technical names rather than display names, together with the
        // mode type. A backend mode type above zero is preferred over the manifest's direct one.
        var activityCategory = DestinyActivityClassifier.GetCategory(resolvedModeType, technicalModeName, technicalActivityName, technicalActivityTypeName);

        return new DestinyPresenceContext(
            ActivityHash: summary.CurrentActivityHash,
            TechnicalActivityName: technicalActivityName,
            DisplayActivityName: displayActivityName,
            TechnicalActivityDescription: technicalActivityDescription,
            DisplayActivityDescription: displayActivityDescription,
            ActivityTypeHash: activityTypeHash,
            ActivityModeType: resolvedModeType,
            ActivityModeHash: modeHash,
            TechnicalModeName: technicalModeName,
            DisplayModeName: displayModeName,
            TechnicalActivityTypeName: technicalActivityTypeName,
            DisplayActivityTypeName: displayActivityTypeName,
            PlaceHash: placeHash,
            TechnicalPlaceName: technicalPlaceName,
            DisplayPlaceName: displayPlaceName,
            DestinationHash: destinationHash,
            TechnicalDestinationName: technicalDestinationName,
            DisplayDestinationName: displayDestinationName,
            IsPvp: technical?.IsPvp ?? display?.IsPvp ?? false,
            PresenceCategory: activityCategory);
    }

    /// <summary>
    /// Returns a stored token whose access token is valid, or refreshes it. The store is cleared
    /// only when no valid refresh token remains. A failed refresh returns null but keeps the stored
    /// token, so a later call can try the refresh again.
    /// </summary>
    private async Task<StoredBungieToken?> EnsureUsableTokenAsync()
    {
        var token = _tokenStore.Load();
        if (token is null)
        {
            return null;
        }

        if (token.HasValidAccessToken())
        {
            return token;
        }

        if (!token.HasValidRefreshToken() || string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            _tokenStore.Clear();
            return null;
        }

        var refreshResult = await _oauthClient.RefreshTokenAsync(token.RefreshToken);
        if (!refreshResult.Success || refreshResult.Token is null)
        {
            return null;
        }

        // Both the new token and the previous one are passed to Save. The reloaded token is
        // returned so callers get what the store now holds.
        _tokenStore.Save(refreshResult.Token, token);
        return _tokenStore.Load();
    }

    private static DateTimeOffset? TryParseUtc(string? value)
    {
        // DateTimeOffset.TryParse returns false for null or malformed text, which maps to null
        // here.
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed
            : null;
    }

    private static string ClassTypeToName(int classType)
    {
        // Only 0, 1 and 2 have names. Any other value, including negatives, gives "Classe
        // sconosciuta".
        return classType switch
        {
            0 => "Titano",
            1 => "Cacciatore",
            2 => "Stregone",
            _ => "Classe sconosciuta"
        };
    }
}

/// <summary>
/// CharacterId and the name fields are nullable, but this service always fills them with strings,
/// using empty ones when values are missing.
/// </summary>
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

/// <summary>
/// Success means the check completed. IsMember separately records whether the clan matched.
/// </summary>
internal sealed record ClanMembershipResult(bool Success, bool IsMember, string Message, string? ClanName, string? UserDisplayName)
{
    public static ClanMembershipResult Ok(bool isMember, string message, string? clanName, string? userDisplayName)
        => new(true, isMember, message, clanName, userDisplayName);

    /// <summary>
    /// A failure always reports IsMember false and no clan name.
    /// </summary>
    public static ClanMembershipResult Fail(string message, string? userDisplayName = null)
        => new(false, false, message, null, userDisplayName);
}

/// <summary>
/// Sync sets Success false with SyncPending true, so callers must read SyncPending to tell a
/// pending sync from a failure.
/// </summary>
internal sealed record DestinyProfileResult(bool Success, string Message, DestinyProfileSummary? Summary, bool SyncPending = false)
{
    public static DestinyProfileResult Ok(DestinyProfileSummary summary)
        => new(true, "Profilo Destiny letto correttamente.", summary);

    public static DestinyProfileResult Sync(string message)
        => new(false, message, null, true);

    public static DestinyProfileResult Fail(string message)
        => new(false, message, null, false);
}
