// Stand-in for the product's backend, which can't be had here: the endpoints that
// src/Services/BackendClient.cs calls, with accounts and tokens held in memory. No translation
// model can be had either, so /translate transliterates Latin letters into Cyrillic: the client
// gets text in its target script, not a translation.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
// The client's default backend address, unless --urls (or ASPNETCORE_URLS) says otherwise.
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:8787");
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, Account>();
var games = new[] { new Game("sample-rpg", "Sample RPG"), new Game("sample-quest", "Sample Quest") };

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

IResult SignedIn(Account account)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = account;
    return Results.Ok(new { user = account.User, token });
}

string? TokenOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
}

// The account behind the request's Bearer token, or null.
Account? Caller(HttpRequest request) =>
    TokenOf(request) is { } token && tokens.TryGetValue(token, out var account) ? account : null;

app.MapPost("/auth/signup", (Credentials body) =>
{
    if (body.AcceptedTerms != true) return Error(400, "Потрібно прийняти умови використання.");
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password)) return Error(400, "Введіть email і пароль.");
    var account = new Account(new User(Guid.NewGuid().ToString("N"), body.Email.Trim(), "free", false), body.Password);
    return accounts.TryAdd(account.User.Email, account) ? SignedIn(account) : Error(409, "Цей email уже зареєстровано.");
});

app.MapPost("/auth/login", (Credentials body) =>
    accounts.TryGetValue(body.Email?.Trim() ?? "", out var account) && account.Password == body.Password
        ? SignedIn(account)
        : Error(401, "Невірний email або пароль."));

app.MapPost("/auth/logout", (HttpRequest request) =>
    TokenOf(request) is { } token && tokens.TryRemove(token, out _) ? Results.NoContent() : Error(401, "Потрібно увійти."));

app.MapGet("/me", (HttpRequest request) => Caller(request) is { } account
    ? Results.Ok(new { user = account.User, connectedGameIds = account.GameIds.Keys.Order().ToList() })
    : Error(401, "Потрібно увійти."));

app.MapGet("/games", () => Results.Ok(new { games }));

app.MapPost("/translate", (HttpRequest request, TranslateBody body) =>
{
    if (Caller(request) is not { } account) return Error(401, "Потрібно увійти.");
    var results = new List<object>();
    foreach (var item in body.Items ?? new List<TranslateItem>())
    {
        if (item.Context?.GameId is { Length: > 0 } gameId) account.GameIds[gameId] = true;
        // The source is echoed exactly: the client caches the target under it.
        results.Add(new { source = item.Source, target = Transliterate(item.Source ?? ""), fromCache = false, model = "transliteration" });
    }
    return Results.Ok(new { results });
});

app.Run();

static string Transliterate(string text)
{
    const string latin = "abcdefghijklmnopqrstuvwxyz";
    string[] cyrillic = { "а", "б", "ц", "д", "е", "ф", "г", "х", "і", "й", "к", "л", "м", "н", "о", "п", "к", "р", "с", "т", "у", "в", "в", "кс", "и", "з" };
    var sb = new StringBuilder(text.Length);
    foreach (char c in text)
    {
        int i = latin.IndexOf(char.ToLowerInvariant(c));
        if (i < 0 || c > 'z') sb.Append(c);
        else if (char.IsUpper(c)) sb.Append(char.ToUpperInvariant(cyrillic[i][0])).Append(cyrillic[i][1..]);
        else sb.Append(cyrillic[i]);
    }
    return sb.ToString();
}

record User(string Id, string Email, string Plan, bool IsAdmin);
record Account(User User, string Password)
{
    // The game ids this account has sent to /translate.
    public ConcurrentDictionary<string, bool> GameIds { get; } = new();
}
record Game(string Id, string Title);
record Credentials(string? Email, string? Password, bool? AcceptedTerms);
record TranslationContextBody(string? GameId, string? Kind);
record TranslateItem(string? Source, TranslationContextBody? Context);
record TranslateBody(List<TranslateItem>? Items);
