/*
 * Sends authenticated GET calls to the app's backend and wraps each answer in a BackendResult, so
 * callers branch on Success instead of catching the network, timeout and JSON exceptions it
 * handles. Both public calls go through GetAsync, which sets a Bearer header on each request, so
 * one HttpClient serves any token; every failure is logged with its path.
 */
using Lorritec.RichPresence.App.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// Only Ok sets Response; Message tells the cause of a failure.
/// </summary>
internal sealed record BackendResult<T>(bool Success, string Message, T? Response) where T : class
{
    /// <summary>
    /// Ok always carries a fixed Italian notice as its Message.
    /// </summary>
    public static BackendResult<T> Ok(T response) => new(true, "Risposta backend ricevuta.", response);

    public static BackendResult<T> Fail(string message) => new(false, message, null);
}

/// <summary>
/// Client of the app's backend, authenticated with the Bungie access token.
/// </summary>
internal sealed class BackendApiService
{
    /// <summary>
    /// Exceeding the 20-second limit raises TaskCanceledException, which GetAsync reports as no
    /// answer in time.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(AppConstants.BackendBaseUrl),
        Timeout = TimeSpan.FromSeconds(20)
    };

    public Task<BackendResult<BackendProfileResponse>> GetProfileSummaryAsync(string accessToken, DateTimeOffset? sessionStartedAtUtc)
    {
        var path = "api/profile/summary";
        if (sessionStartedAtUtc is { } startedAt)
        {
            // The start time is converted to UTC, written in round-trip "o" form, and escaped so
            // its colons and the plus of the offset survive in the query.
            path += "?sessionStartedAtUtc=" + Uri.EscapeDataString(startedAt.ToUniversalTime().ToString("o"));
        }

        return GetAsync<BackendProfileResponse>(path, accessToken);
    }

    public Task<BackendResult<BackendClanResponse>> VerifyClanAsync(string accessToken)
    {
        return GetAsync<BackendClanResponse>("api/clan/verify", accessToken);
    }

    private async Task<BackendResult<T>> GetAsync<T>(string path, string accessToken) where T : class
    {
        string message;
        try
        {
            // The header goes on the request, not on the client, so concurrent calls with
            // different tokens do not mix.
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                // A 2xx body of JSON null gives null here and becomes the empty-answer failure.
                var body = await response.Content.ReadFromJsonAsync<T>();
                if (body is not null)
                {
                    return BackendResult<T>.Ok(body);
                }

                message = "Risposta backend vuota.";
            }
            else
            {
                // For example, a 401 is reported as "401 (Unauthorized)" inside the message.
                message = $"Il backend ha risposto {(int)response.StatusCode} ({response.ReasonPhrase}).";
            }
        }
        catch (TaskCanceledException)
        {
            message = "Il backend non ha risposto in tempo.";
        }
        catch (HttpRequestException ex)
        {
            message = $"Backend non raggiungibile: {ex.Message}";
        }
        catch (JsonException ex)
        {
            message = $"Risposta backend non valida: {ex.Message}";
        }

        AppDiagnosticsService.Write($"BACKEND | {path} | {message}");
        return BackendResult<T>.Fail(message);
    }
}
