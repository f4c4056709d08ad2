// Stand-in for Bungie.net (OAuth sign-in and token endpoint, Destiny manifest) and replacement for
// the app's backend (profile summary, clan check), in one program. Its data is data.json, read again
// on every request so that an edit shows in the app's next refresh; codes and tokens live in memory.
// Start: dotnet run --project stubs/ServerStub -- --urls http://127.0.0.1:5080 [--data <path>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var dataPath = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "../../../data.json");
var codes = new ConcurrentDictionary<string, string>();
var accessTokens = new ConcurrentDictionary<string, Grant>();
var refreshTokens = new ConcurrentDictionary<string, Grant>();
var pascalCase = new JsonSerializerOptions();

JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataPath))!;

static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

JsonNode? SignedInAccount(HttpRequest request, JsonNode data)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ")
        && accessTokens.TryGetValue(header["Bearer ".Length..], out var grant)
        && grant.ExpiresAt > DateTimeOffset.UtcNow
            ? data["accounts"]!.AsArray().FirstOrDefault(account => (string?)account!["membershipId"] == grant.MembershipId)
            : null;
}

// The account named by signedInMembershipId is signed in at once, with no page shown, and the
// redirect goes to data.json's redirectUrl; client_id, response_type and redirect_uri are not
// read, whereas Bungie.net shows its sign-in and authorization pages first.
app.MapGet("/it/OAuth/Authorize", (string? state) =>
{
    var data = Data();
    var code = NewSecret();
    codes[code] = (string)data["signedInMembershipId"]!;
    return Results.Redirect($"{data["redirectUrl"]}?code={code}&state={Uri.EscapeDataString(state ?? "")}");
});

// Neither client_id nor a client secret is checked here, whereas Bungie.net checks that the code
// or refresh token belongs to the calling client.
app.MapPost("/Platform/App/OAuth/Token/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var membershipId = form["grant_type"].ToString() switch
    {
        "authorization_code" when codes.TryRemove(form["code"].ToString(), out var codeOwner) => codeOwner,
        "refresh_token" when refreshTokens.TryRemove(form["refresh_token"].ToString(), out var refreshGrant)
            && refreshGrant.ExpiresAt > DateTimeOffset.UtcNow => refreshGrant.MembershipId,
        _ => null
    };
    if (membershipId is null)
    {
        return Results.Json(new { error = "invalid_grant", error_description = "Authorization code or refresh token is not valid." }, statusCode: 400);
    }

    var data = Data();
    var accessSeconds = (int)data["accessTokenSeconds"]!;
    var refreshSeconds = (int)data["refreshTokenSeconds"]!;
    var (accessToken, refreshToken) = (NewSecret(), NewSecret());
    accessTokens[accessToken] = new Grant(membershipId, DateTimeOffset.UtcNow.AddSeconds(accessSeconds));
    refreshTokens[refreshToken] = new Grant(membershipId, DateTimeOffset.UtcNow.AddSeconds(refreshSeconds));
    return Results.Json(new
    {
        access_token = accessToken,
        token_type = "Bearer",
        expires_in = accessSeconds,
        refresh_token = refreshToken,
        refresh_expires_in = refreshSeconds,
        membership_id = membershipId
    });
});

app.MapGet("/Platform/Destiny2/Manifest/", () =>
{
    var manifest = Data()["manifest"]!;
    var version = (string)manifest["version"]!;
    // Content paths are built only for en and it from data.json; Bungie.net lists every language
    // it supports.
    var paths = new[] { "en", "it" }.ToDictionary(
        language => language,
        language => manifest[language]!.AsObject().ToDictionary(
            table => table.Key,
            table => $"/common/destiny2_content/json/{language}/{table.Key}-{version}.json"));
    return Results.Json(new { Response = new { version, jsonWorldComponentContentPaths = paths }, ErrorCode = 1 }, pascalCase);
});

app.MapGet("/common/destiny2_content/json/{language}/{file}", (string language, string file) =>
{
    var manifest = Data()["manifest"]!;
    var suffix = $"-{manifest["version"]}.json";
    var table = file.EndsWith(suffix) ? manifest[language]?[file[..^suffix.Length]] : null;
    return table is null ? Results.NotFound() : Results.Text(table.ToJsonString(), "application/json");
});

app.MapGet("/api/profile/summary", (HttpRequest request, DateTimeOffset? sessionStartedAtUtc) =>
{
    var account = SignedInAccount(request, Data());
    if (account is null)
    {
        return Results.Unauthorized();
    }

    var character = account["characters"]!.AsArray().MaxBy(c => DateTimeOffset.Parse((string)c!["dateLastPlayed"]!))!;
    var syncPending = sessionStartedAtUtc > DateTimeOffset.Parse((string)character["dateLastPlayed"]!);
    return Results.Json(new
    {
        syncPending,
        syncReason = syncPending ? "The game session is not in the API yet." : null,
        trackingRequestId = Guid.NewGuid().ToString("N"),
        membership = new { displayName = account["displayName"], membershipType = account["membershipType"], membershipId = account["membershipId"] },
        character = new
        {
            characterId = character["characterId"],
            className = character["className"],
            classType = character["classType"],
            light = character["light"],
            dateLastPlayed = character["dateLastPlayed"]
        },
        activity = character["activity"]
    });
});

app.MapGet("/api/clan/verify", (HttpRequest request) =>
{
    var data = Data();
    var account = SignedInAccount(request, data);
    if (account is null)
    {
        return Results.Unauthorized();
    }

    var group = data["groups"]!.AsArray().FirstOrDefault(g =>
        g!["memberIds"]!.AsArray().Any(id => (string?)id == (string?)account["membershipId"]));
    return Results.Json(new
    {
        isMember = group is not null && (string?)group["name"] == (string?)data["clanName"],
        matchedGroup = group is null ? null : new { name = group["name"] },
        membership = new { displayName = account["displayName"] }
    });
});

app.Run();

internal sealed record Grant(string MembershipId, DateTimeOffset ExpiresAt);
