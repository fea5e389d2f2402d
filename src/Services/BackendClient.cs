using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalroVex.Client.Models;

namespace JalroVex.Client.Services;

/// <summary>
/// HTTP client for the backend `/auth/*`, `/me`, `/games` and `/translate`
/// endpoints, plus the client config (backend URL, access token). Auth calls throw
/// BackendException with a user-facing message; the other calls return null or an empty
/// result on any failure.
///
/// The underlying HttpClient is recreated when the backend URL changes
/// (BaseAddress is read-only after SendAsync), with the token preserved.
/// </summary>
public sealed class BackendClient : IDisposable
{
    /// <summary>
    /// Replaced, not mutated, when the base URL changes, so callers must not hold on to this
    /// instance.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Kept separately from the headers so the bearer token survives recreating the HttpClient.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Camel-case on the wire, case-insensitive on read, and null properties left out of request
    /// bodies.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public BackendClient(string backendUrl)
    {
        BaseUrl = Normalize(backendUrl);
        _http = NewClient(BaseUrl);
    }

    public string BaseUrl { get; private set; }

    private static string Normalize(string? url)
    {
        // A blank or missing URL falls back to the local backend on port 8787.
        if (string.IsNullOrWhiteSpace(url)) return "http://localhost:8787";
        return url.TrimEnd('/');
    }

    private static HttpClient NewClient(string baseUrl) => new()
    {
        BaseAddress = new Uri(baseUrl),
        Timeout = TimeSpan.FromSeconds(30)
    };

    public void SetBaseUrl(string? backendUrl)
    {
        var next = Normalize(backendUrl);
        // Same URL after normalisation: the current client and its headers are kept.
        if (next == BaseUrl) return;
        // Built first, so a malformed URL throws with the current client and BaseUrl untouched.
        var client = NewClient(next);
        _http.Dispose();
        BaseUrl = next;
        _http = client;
        // The new client starts with no Authorization header, so the stored token is applied
        // again.
        ApplyToken();
    }

    public void SetToken(string? token)
    {
        // An empty token is treated as signed out and clears the header.
        _token = string.IsNullOrEmpty(token) ? null : token;
        ApplyToken();
    }

    private void ApplyToken() => _http.DefaultRequestHeaders.Authorization = _token == null
        ? null
        : new AuthenticationHeaderValue("Bearer", _token);

    // --------------------------------------------------------------- auth
    public Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct)
        => PostAuthAsync("/auth/login", new { email, password }, ct);

    public Task<AuthResponse> SignupAsync(string email, string password, bool acceptedTerms, CancellationToken ct)
        => PostAuthAsync("/auth/signup", new { email, password, acceptedTerms }, ct);

    /// <summary>
    /// POST to an auth endpoint. A failure throws BackendException carrying
    /// the server's own message, or a connection / empty-response message.
    /// </summary>
    private async Task<AuthResponse> PostAuthAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage res;
        try
        {
            // Timeouts from the 30-second client limit surface as TaskCanceledException, so they
            // get the same connection message.
            res = await _http.PostAsJsonAsync(path, body, _json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A cancelled token also lands here and is reported as a connection failure.
            throw new BackendException($"Не вдалося зʼєднатися із сервером ({BaseUrl}).");
        }

        using (res)
        {
            if (!res.IsSuccessStatusCode) throw new BackendException(await ReadErrorAsync(res, ct));
            var auth = await res.Content.ReadFromJsonAsync<AuthResponse>(_json, ct);
            // A success status without a token still counts as a failed sign-in.
            if (auth == null || string.IsNullOrEmpty(auth.Token))
                throw new BackendException("Порожня відповідь сервера.");
            return auth;
        }
    }

    /// <summary>Lookup of the current account and plan — null on any non-success status
    /// or any connection error.</summary>
    public async Task<MeResponse?> GetMeAsync(CancellationToken ct)
    {
        try
        {
            using var res = await _http.GetAsync("/me", ct);
            // An expired or missing token gives null here, not an exception.
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadFromJsonAsync<MeResponse>(_json, ct);
        }
        catch { return null; }
    }

    /// <summary>Best-effort logout — the local session is dropped regardless of the outcome.</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        // The response is disposed straight away; its status is never checked.
        try { using var res = await _http.PostAsync("/auth/logout", null, ct); }
        catch { /* local session is dropped regardless */ }
    }

    // --------------------------------------------------------------- games
    public async Task<IReadOnlyList<GameSummary>> ListGamesAsync(CancellationToken ct)
    {
        try
        {
            using var res = await _http.GetAsync("/games", ct);
            // Callers cannot tell a failed request from a backend with no games.
            if (!res.IsSuccessStatusCode) return Array.Empty<GameSummary>();
            var body = await res.Content.ReadFromJsonAsync<GamesResponse>(_json, ct);
            return body?.Games ?? new List<GameSummary>();
        }
        catch { return Array.Empty<GameSummary>(); }
    }

    // --------------------------------------------------------------- translate
    public async Task<IReadOnlyList<TranslationResult>> TranslateAsync(
        IReadOnlyList<TranslationRequest> items, CancellationToken ct)
    {
        // An empty batch makes no network call.
        if (items.Count == 0) return Array.Empty<TranslationResult>();
        try
        {
            using var res = await _http.PostAsJsonAsync("/translate", new TranslateBody(items), _json, ct);
            // Any failure yields no results, so callers must cope with fewer results than
            // requests.
            if (!res.IsSuccessStatusCode) return Array.Empty<TranslationResult>();
            var body = await res.Content.ReadFromJsonAsync<TranslateResponse>(_json, ct);
            return body?.Results ?? new List<TranslationResult>();
        }
        catch { return Array.Empty<TranslationResult>(); }
    }

    // --------------------------------------------------------------- helpers
    private async Task<string> ReadErrorAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            var body = await res.Content.ReadFromJsonAsync<ErrorBody>(_json, ct);
            // The server's "error" field is preferred; a blank one falls through to the
            // status-code message.
            if (!string.IsNullOrWhiteSpace(body?.Error)) return body.Error;
        }
        catch { /* non-JSON error body */ }
        // For example, a 503 with an HTML body gives "Помилка сервера (503)."
        return $"Помилка сервера ({(int)res.StatusCode}).";
    }

    public void Dispose() => _http.Dispose();

    private sealed record GamesResponse(List<GameSummary> Games);
    private sealed record TranslateBody(IReadOnlyList<TranslationRequest> Items);
    private sealed record TranslateResponse(List<TranslationResult> Results);
    private sealed record ErrorBody(string? Error);
}
