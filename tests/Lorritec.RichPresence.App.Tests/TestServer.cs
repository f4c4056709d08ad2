using Lorritec.RichPresence.App.Services;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorritec.RichPresence.App.Tests;

/// <summary>
/// Answers as the backend and Bungie.net at the address of the tests' App.config, with the body
/// set for each path, and keeps every request it got.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by absolute path without the query; a later Answer for the same path replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, (int Status, string Body)> _answers = new();

    public TestServer()
    {
        _listener.Prefixes.Add("http://127.0.0.1:5090/");
        _listener.Start();
        // The task is discarded; it ends when GetContextAsync throws after the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Holds the path with query, the Authorization header or null, and the body of each request,
    /// added under a lock on this list.
    /// </summary>
    public List<(string Url, string? Authorization, string Body)> Requests { get; } = new();

    public void Answer(string path, int status, object body)
    {
        // Default serializer options keep the anonymous types' property names exactly as written.
        _answers[path] = (status, JsonSerializer.Serialize(body));
    }

    /// <summary>
    /// A manifest of one activity (hash 11) with its mode, type, place and destination, in en and it.
    /// </summary>
    public void AddManifest()
    {
        static object Definition(string name) => new { displayProperties = new { name, description = "" } };
        static object Activity(string name) => new
        {
            displayProperties = new { name, description = "" },
            placeHash = 21,
            destinationHash = 31,
            activityTypeHash = 41,
            directActivityModeHash = 51,
            directActivityModeType = 10,
            isPvP = true
        };

        // Activity 11 points to place 21, destination 31, type 41 and mode 51, and each table
        // holds only that one hash.
        var tables = new (string Table, string Hash, object En, object It)[]
        {
            ("DestinyActivityDefinition", "11", Activity("Control"), Activity("Controllo")),
            ("DestinyActivityModeDefinition", "51", Definition("Control"), Definition("Controllo")),
            ("DestinyActivityTypeDefinition", "41", Definition("Crucible"), Definition("Crogiolo")),
            ("DestinyPlaceDefinition", "21", Definition("Ember Ridge"), Definition("Cresta di Brace")),
            ("DestinyDestinationDefinition", "31", Definition("Ember Ridge"), Definition("Cresta di Brace"))
        };

        var paths = new Dictionary<string, Dictionary<string, string>> { ["en"] = new(), ["it"] = new() };
        foreach (var (table, hash, en, it) in tables)
        {
            foreach (var (language, definition) in new[] { ("en", en), ("it", it) })
            {
                // The content paths are served by this same server, under the path the manifest
                // lists.
                paths[language][table] = $"/{language}/{table}.json";
                Answer($"/{language}/{table}.json", 200, new Dictionary<string, object> { [hash] = definition });
            }
        }

        Answer("/Platform/Destiny2/Manifest/", 200, new { Response = new { version = "1", jsonWorldComponentContentPaths = paths }, ErrorCode = 1 });
    }

    public static void StoreToken(string accessToken, TimeSpan accessLeft, string refreshToken, TimeSpan refreshLeft)
    {
        var token = new StoredBungieToken
        {
            AccessToken = accessToken,
            TokenType = "Bearer",
            RefreshToken = refreshToken,
            ExpiresAtUtc = DateTimeOffset.UtcNow + accessLeft,
            RefreshExpiresAtUtc = DateTimeOffset.UtcNow + refreshLeft,
            MembershipId = "4611686018400000001"
        };
        new SecureTokenStoreService();
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LUMEN_Destiny2_RichPresence",
            "bungie-token.dat");
        // The token JSON is encrypted with DPAPI for the current user and this entropy, in the
        // file the app reads.
        var entropy = Encoding.UTF8.GetBytes("LUMEN_Destiny2_RichPresence");
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(token)), entropy, DataProtectionScope.CurrentUser));
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // The body is read before answering; for a GET it is empty.
            using var reader = new StreamReader(context.Request.InputStream);
            lock (Requests)
            {
                Requests.Add((context.Request.Url!.PathAndQuery, context.Request.Headers["Authorization"], reader.ReadToEnd()));
            }

            // A path with no answer gets 404 with "{}".
            var (status, body) = _answers.TryGetValue(context.Request.Url.AbsolutePath, out var answer) ? answer : (404, "{}");
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response sends it to the client and frees the context for the next loop.
            context.Response.Close();
        }
    }
}
