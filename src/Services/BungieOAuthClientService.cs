/*
 * Handles the Bungie sign-in and the token exchange. SignInAsync opens the authorize page in the
 * default browser and waits on an HttpListener at the configured redirect URL for the browser to
 * come back with a code. It answers the browser with a short HTML page and trades the code for a
 * token, while RefreshTokenAsync trades a refresh token the same way. Both end in
 * RequestTokenAsync, and every path returns a BungieRedeemResult, logging failures instead of
 * throwing them.
 */
using Lorritec.RichPresence.App.Models;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace Lorritec.RichPresence.App.Services;

/// <summary>
/// Bungie OAuth: sign-in in the browser with the code returned to a loopback listener, and the
/// refresh of an expired access token.
/// </summary>
internal sealed class BungieOAuthClientService
{
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(AppConstants.BungieBaseUrl),
        Timeout = TimeSpan.FromSeconds(30)
    };

    public BungieOAuthClientService()
    {
        // The API key goes on every request of this client as a default header.
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", AppConstants.BungieApiKey);
    }

    public async Task<BungieRedeemResult> SignInAsync()
    {
        // A fresh value of 32 hex digits is made for each sign-in; the redirect must echo it back
        // or the answer is rejected.
        var state = Guid.NewGuid().ToString("N");
        var authorizeUrl = new Uri(_httpClient.BaseAddress,
            $"it/OAuth/Authorize?client_id={Uri.EscapeDataString(AppConstants.BungieClientId)}&response_type=code&state={state}").ToString();

        try
        {
            using var listener = new HttpListener();
            // The listener starts before the browser opens, so the redirect cannot arrive before
            // anything is listening; the using closes it on every return.
            listener.Prefixes.Add(AppConstants.BungieRedirectUrl);
            listener.Start();

            try
            {
                // If the browser fails to start, that is only logged with the URL, and the
                // listener still waits out the timeout.
                Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                AppDiagnosticsService.Write($"OAUTH | BROWSER FAILED | {ex.Message} | {authorizeUrl}");
            }

            var contextTask = listener.GetContextAsync();
            // If the delay finishes first, sign-in fails after five minutes and the listener is
            // disposed on return.
            if (await Task.WhenAny(contextTask, Task.Delay(SignInTimeout)) != contextTask)
            {
                return BungieRedeemResult.Fail("Tempo scaduto: accesso Bungie non completato.");
            }

            var context = await contextTask;
            var query = context.Request.QueryString;
            var code = query["code"];
            // An error parameter wins and is reported with its description when one is present.
            // Otherwise, a differing state or an absent code makes the answer invalid; failure
            // stays null only when both checks pass.
            var failure = query["error"] is { } error
                ? $"Accesso Bungie rifiutato: {query["error_description"] ?? error}."
                : query["state"] != state || string.IsNullOrEmpty(code)
                    ? "Risposta di accesso Bungie non valida."
                    : null;

            // The browser gets its page before the app acts on the result, on failure too, so the
            // tab does not hang.
            var page = Encoding.UTF8.GetBytes(failure is null
                ? "<html><body><h2>Accesso Bungie completato.</h2><p>Puoi chiudere questa pagina e tornare all'app.</p></body></html>"
                : "<html><body><h2>Accesso Bungie non riuscito.</h2><p>Torna all'app e riprova.</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
            context.Response.Close();

            if (failure is not null)
            {
                AppDiagnosticsService.Write($"OAUTH | SIGN-IN REFUSED | {failure}");
                return BungieRedeemResult.Fail(failure);
            }

            // A null failure already proves the code is non-empty.
            return await RequestTokenAsync("authorization_code", "code", code!);
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write($"OAUTH | SIGN-IN FAILED | {ex.Message}");
            return BungieRedeemResult.Fail($"Accesso Bungie non riuscito: {ex.Message}");
        }
    }

    public Task<BungieRedeemResult> RefreshTokenAsync(string refreshToken)
    {
        return RequestTokenAsync("refresh_token", "refresh_token", refreshToken);
    }

    private async Task<BungieRedeemResult> RequestTokenAsync(string grantType, string grantField, string grantValue)
    {
        try
        {
            // The client id goes in the form body and no secret is sent; grantField names the
            // field that carries the code or the refresh token.
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = grantType,
                [grantField] = grantValue,
                ["client_id"] = AppConstants.BungieClientId
            });
            using var response = await _httpClient.PostAsync("Platform/App/OAuth/Token/", content);
            if (response.IsSuccessStatusCode)
            {
                var token = await response.Content.ReadFromJsonAsync<BungieTokenData>();
                // A 2xx answer without an access token falls through to the refusal path, like an
                // error status.
                if (token is not null && !string.IsNullOrWhiteSpace(token.AccessToken))
                {
                    return BungieRedeemResult.Ok(token);
                }
            }

            var refusal = await ReadRefusalAsync(response);
            // The message uses Bungie's error_description when present and otherwise the status: a
            // 400 with no readable body becomes "HTTP 400".
            var message = $"Token Bungie non ottenuto: {refusal ?? $"HTTP {(int)response.StatusCode}"}.";
            AppDiagnosticsService.Write($"OAUTH | TOKEN REFUSED | {grantType} | {message}");
            return BungieRedeemResult.Fail(message);
        }
        catch (Exception ex)
        {
            AppDiagnosticsService.Write($"OAUTH | TOKEN FAILED | {grantType} | {ex.Message}");
            return BungieRedeemResult.Fail($"Richiesta token Bungie non riuscita: {ex.Message}");
        }
    }

    private static async Task<string?> ReadRefusalAsync(HttpResponseMessage response)
    {
        try
        {
            // Any failure to read the body as JSON gives null, so the caller falls back to the
            // status code.
            return (await response.Content.ReadFromJsonAsync<TokenRefusal>())?.ErrorDescription;
        }
        catch
        {
            return null;
        }
    }

    private sealed class TokenRefusal
    {
        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }
}
