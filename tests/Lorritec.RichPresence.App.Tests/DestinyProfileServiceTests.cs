/*
 * Tests DestinyProfileService against TestServer, which plays both the backend and Bungie.net, and
 * against a token that TestServer.StoreToken writes into the real per-user token file. Each test
 * first writes a token, then sets the answers for the paths it needs, then calls the service. It
 * then checks the result, the recorded Requests and, after a refresh, what the token store holds.
 */
using Lorritec.RichPresence.App.Services;
using System.Net.Http;
using Xunit;

namespace Lorritec.RichPresence.App.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets a fresh TestServer on the fixed
/// port and a cleared store; Dispose closes the listener so the next test can bind that port again.
/// </summary>
public sealed class DestinyProfileServiceTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly SecureTokenStoreService _tokenStore = new();
    private readonly DestinyProfileService _profileService;

    public DestinyProfileServiceTests()
    {
        // The store is cleared before the service is built, so a token left by an earlier test or
        // run cannot decide the outcome.
        _tokenStore.Clear();
        _profileService = new DestinyProfileService(_tokenStore, new BungieOAuthClientService());
    }

    public void Dispose()
    {
        _server.Dispose();
        _tokenStore.Clear();
    }

    /// <summary>
    /// Builds the backend's summary JSON; hash 11 is the one activity AddManifest defines, and the
    /// tests use 0 for the menu.
    /// </summary>
    private static object Profile(long activityHash, bool syncPending = false) => new
    {
        syncPending,
        trackingRequestId = "req-1",
        membership = new { displayName = "Guardiano#0001", membershipType = 3, membershipId = "4611686018400000001" },
        character = new { characterId = "2305843009200000001", className = "Titano", classType = 0, light = 2010, dateLastPlayed = "2026-12-13T14:00:00Z" },
        activity = new { currentActivityHash = activityHash, currentActivityModeType = 0, currentActivityModeHash = 0, dateActivityStarted = "2026-12-13T13:55:00Z" }
    };

    /// <summary>
    /// The access token is valid for an hour and the refresh token for a day, so no call to the
    /// token endpoint is expected.
    /// </summary>
    private void StoreValidToken() =>
        TestServer.StoreToken("access-1", TimeSpan.FromHours(1), "refresh-1", TimeSpan.FromDays(1));

    [Fact]
    public async Task ActivityPresenceIsBuiltFromTheItalianManifestNames()
    {
        StoreValidToken();
        _server.AddManifest();
        _server.Answer("/api/profile/summary", 200, Profile(11));

        var result = await _profileService.GetProfileSummaryAsync();

        Assert.True(result.Success, result.Message);
        // The Italian tables give type Crogiolo and place Cresta di Brace, which are joined with "
        // • " into Details; mode Controllo becomes State, and ActivityLabel joins the two with " ·
        // ".
        Assert.Equal("Crogiolo • Cresta di Brace", result.Summary!.Presence.Details);
        Assert.Equal("Controllo", result.Summary.Presence.State);
        Assert.Equal("Crogiolo • Cresta di Brace · Controllo", result.Summary.Presence.ActivityLabel);
        // Manifest requests reach the same server, so only the /api/ request is checked for the
        // bearer header.
        Assert.Equal("Bearer access-1", _server.Requests.Single(request => request.Url.StartsWith("/api/")).Authorization);
    }

    [Fact]
    public async Task ActivityHashZeroGivesTheMenuPresence()
    {
        StoreValidToken();
        // No manifest is answered here, and hash 0 still yields the menu text with the Titano
        // character's small image.
        _server.Answer("/api/profile/summary", 200, Profile(0));

        var result = await _profileService.GetProfileSummaryAsync();

        Assert.Equal("Menu Destiny 2", result.Summary!.Presence.Details);
        Assert.Equal("titan", result.Summary.Presence.SmallImageKey);
    }

    [Fact]
    public async Task PendingSyncGivesASyncResultAndSendsTheSessionStart()
    {
        StoreValidToken();
        _server.Answer("/api/profile/summary", 200, Profile(11, syncPending: true));

        // The session start is passed to the backend as sessionStartedAtUtc in the query.
        var result = await _profileService.GetProfileSummaryAsync(new DateTimeOffset(2026, 12, 13, 15, 0, 0, TimeSpan.Zero));

        Assert.True(result.SyncPending);
        Assert.False(result.Success);
        Assert.Null(result.Summary);
        // The value is unescaped because the colons may arrive percent-encoded; Single also shows
        // that a pending sync makes no manifest requests.
        Assert.Contains("sessionStartedAtUtc=2026-12-13T15:00:00", Uri.UnescapeDataString(_server.Requests.Single().Url));
    }

    [Fact]
    public async Task NoStoredTokenAndBackend401EachGiveAFailure()
    {
        // With no stored token the call fails before any HTTP request.
        Assert.False((await _profileService.GetProfileSummaryAsync()).Success);
        Assert.Empty(_server.Requests);

        StoreValidToken();
        _server.Answer("/api/profile/summary", 401, new { });
        var result = await _profileService.GetProfileSummaryAsync();

        Assert.False(result.Success);
        // The failure message must carry the backend's status code.
        Assert.Contains("401", result.Message);
    }

    [Fact]
    public async Task ClanCheckTellsMemberNotMemberAndFailure()
    {
        StoreValidToken();
        _server.Answer("/api/clan/verify", 200, new { isMember = true, matchedGroup = new { name = "LUMEN" }, membership = new { displayName = "Guardiano#0001" } });
        // Answer replaces the earlier answer for the same path, so the three calls see the three
        // responses in turn.
        var member = await _profileService.CheckClanMembershipAsync();

        _server.Answer("/api/clan/verify", 200, new { isMember = false, matchedGroup = new { name = "Altro Clan" }, membership = new { displayName = "Viandante#0002" } });
        var notMember = await _profileService.CheckClanMembershipAsync();

        _server.Answer("/api/clan/verify", 500, new { });
        var failure = await _profileService.CheckClanMembershipAsync();

        Assert.True(member.Success && member.IsMember);
        Assert.Equal(("LUMEN", "Guardiano#0001"), (member.ClanName, member.UserDisplayName));
        Assert.True(notMember.Success);
        Assert.False(notMember.IsMember);
        Assert.Equal("Altro Clan", notMember.ClanName);
        Assert.False(failure.Success);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedSavedAndUsed()
    {
        // The access token expired a minute ago but the refresh token is valid, so the service
        // must refresh before it calls the backend.
        TestServer.StoreToken("access-1", TimeSpan.FromMinutes(-1), "refresh-1", TimeSpan.FromDays(1));
        // The token response has no refresh_token, and the assertion below expects the stored
        // refresh-1 to be kept.
        _server.Answer("/Platform/App/OAuth/Token/", 200, new { access_token = "access-2", token_type = "Bearer", expires_in = 3600 });
        _server.Answer("/api/profile/summary", 200, Profile(0));

        var result = await _profileService.GetProfileSummaryAsync();

        Assert.True(result.Success, result.Message);
        // Requests[0] is the form-encoded refresh call and Requests[1] is the summary call made
        // with the new token.
        Assert.Contains("grant_type=refresh_token&refresh_token=refresh-1&client_id=12345", _server.Requests[0].Body);
        Assert.Equal("Bearer access-2", _server.Requests[1].Authorization);
        var stored = _tokenStore.Load()!;
        Assert.Equal(("access-2", "refresh-1"), (stored.AccessToken, stored.RefreshToken));
    }

    [Fact]
    public async Task RefusedRefreshFailsAndLeavesTheStoreAsItWas()
    {
        TestServer.StoreToken("access-1", TimeSpan.FromMinutes(-1), "refresh-1", TimeSpan.FromDays(1));
        // A refused refresh must leave both stored tokens unchanged.
        _server.Answer("/Platform/App/OAuth/Token/", 400, new { error = "invalid_grant", error_description = "refresh token used" });

        var result = await _profileService.GetProfileSummaryAsync();

        Assert.False(result.Success);
        Assert.Equal(("access-1", "refresh-1"), (_tokenStore.Load()!.AccessToken, _tokenStore.Load()!.RefreshToken));
    }

    [Fact]
    public async Task ExpiredRefreshTokenClearsTheStore()
    {
        // With both tokens expired, the service fails without a network call and empties the
        // store.
        TestServer.StoreToken("access-1", TimeSpan.FromMinutes(-1), "refresh-1", TimeSpan.FromMinutes(-1));

        var result = await _profileService.GetProfileSummaryAsync();

        Assert.False(result.Success);
        Assert.Null(_tokenStore.Load());
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task SignInAnsweredWithAWrongStateFails()
    {
        // SignInAsync is started and not awaited; the loop retries the callback on port 5091 up to
        // 50 times, 100 ms apart, until the sign-in listener answers.
        var signIn = new BungieOAuthClientService().SignInAsync();
        using var browser = new HttpClient();
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                await browser.GetAsync("http://127.0.0.1:5091/callback/?code=abc&state=wrong");
                break;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        var result = await signIn;

        Assert.False(result.Success);
        Assert.Null(result.Token);
        // A wrong state ends the sign-in before any code exchange reaches the server.
        Assert.Empty(_server.Requests);
    }
}
