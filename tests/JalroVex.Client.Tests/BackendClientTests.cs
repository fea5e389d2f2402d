/*
 * Exercises BackendClient over real HTTP against the backend program in stubs/Backend/Program.cs,
 * with one server shared by every test in the class. That server keeps accounts and tokens in
 * memory for its whole life, so each test signs up under a fresh email, since a repeated email
 * would be refused with 409. Besides the successful calls, the tests check that failures surface
 * as BackendException carrying the server's own message, and how the client behaves at unreachable
 * or idle addresses.
 */
using System.Net;
using System.Net.Sockets;
using JalroVex.Client.Models;
using JalroVex.Client.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace JalroVex.Client.Tests;

/// <summary>The backend stand-in, started once on a free loopback port.</summary>
public sealed class BackendFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();

    public BackendFixture()
    {
        // Port 0 lets the system pick a free port for a real Kestrel listener, so the client under
        // test talks over actual sockets; it has to be set before StartServer.
        _factory.UseKestrel(0);
        _factory.StartServer();
        // The created client's base address is the chosen loopback URL, which is what each
        // BackendClient is given.
        Url = _factory.CreateClient().BaseAddress!.ToString();
    }

    public string Url { get; }

    public void Dispose() => _factory.Dispose();
}

public sealed class BackendClientTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _server;

    public BackendClientTests(BackendFixture server) => _server = server;

    private static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

    /// <summary>A client signed up as a new account, as LoginWindow leaves it.</summary>
    private async Task<(BackendClient Client, string Email)> SignedUpAsync()
    {
        var client = new BackendClient(_server.Url);
        var email = NewEmail();
        var auth = await client.SignupAsync(email, "secret", true, CancellationToken.None);
        client.SetToken(auth.Token);
        return (client, email);
    }

    [Fact]
    public async Task Signup_returns_the_new_account_and_refuses_without_the_terms()
    {
        using var client = new BackendClient(_server.Url);
        var email = NewEmail();

        // The refusal comes before the account is stored, so the same email can still sign up
        // below.
        var ex = await Assert.ThrowsAsync<BackendException>(() => client.SignupAsync(email, "secret", false, CancellationToken.None));
        Assert.Equal("Потрібно прийняти умови використання.", ex.Message);

        var auth = await client.SignupAsync(email, "secret", true, CancellationToken.None);
        Assert.Equal(email, auth.User.Email);
        Assert.Equal("free", auth.User.Plan);
        Assert.NotEmpty(auth.Token);
    }

    [Fact]
    public async Task Login_takes_the_right_password_only_and_reports_an_unreachable_server()
    {
        var (signedUp, email) = await SignedUpAsync();
        // Disposing the first client does not log it out, and its account stays on the server for
        // the login below.
        signedUp.Dispose();
        using var client = new BackendClient(_server.Url);

        var auth = await client.LoginAsync(email, "secret", CancellationToken.None);
        Assert.Equal(email, auth.User.Email);
        var wrong = await Assert.ThrowsAsync<BackendException>(() => client.LoginAsync(email, "nope", CancellationToken.None));
        Assert.Equal("Невірний email або пароль.", wrong.Message);

        // A malformed address is refused and leaves the client on its working server.
        Assert.Throws<UriFormatException>(() => client.SetBaseUrl("not a url"));
        Assert.Equal(email, (await client.LoginAsync(email, "secret", CancellationToken.None)).User.Email);

        // A port that was just freed refuses the connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 picks a free port, and stopping the listener at once leaves nothing listening
        // there, so the connection is refused.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        client.SetBaseUrl($"http://127.0.0.1:{port}/");
        var down = await Assert.ThrowsAsync<BackendException>(() => client.LoginAsync(email, "secret", CancellationToken.None));
        // The message is expected to name the address without the trailing slash passed to
        // SetBaseUrl, followed by a closing parenthesis.
        Assert.Contains($"http://127.0.0.1:{port})", down.Message);
    }

    [Fact]
    public async Task Me_needs_a_token_and_logout_ends_it()
    {
        var (client, email) = await SignedUpAsync();
        using (client)
        {
            var me = await client.GetMeAsync(CancellationToken.None);
            Assert.Equal(email, me!.User.Email);
            Assert.Equal("free", me.User.Plan);

            // Logout removes the token on the server, so this client's next /me call gets 401,
            // which GetMeAsync reports as null rather than throwing.
            await client.LogoutAsync(CancellationToken.None);
            Assert.Null(await client.GetMeAsync(CancellationToken.None));
        }

        using var anonymous = new BackendClient(_server.Url);
        // Without a token the server finds no caller and answers 401, so the result is null again.
        Assert.Null(await anonymous.GetMeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Games_list_holds_the_default_game()
    {
        using var client = new BackendClient(_server.Url);
        var games = await client.ListGamesAsync(CancellationToken.None);
        Assert.Contains(games, g => g.Id == "sample-rpg");
    }

    [Fact]
    public async Task Translate_answers_each_source_and_an_empty_batch_sends_nothing()
    {
        var (client, _) = await SignedUpAsync();
        using (client)
        {
            var context = new TranslationContext("sample-rpg", "subtitle");
            var results = await client.TranslateAsync(
                new[] { new TranslationRequest("Open the door", context), new TranslationRequest("Hi", context) },
                CancellationToken.None);
            // Results come back in request order, with each source echoed exactly.
            Assert.Equal(new[] { "Open the door", "Hi" }, results.Select(r => r.Source));
            // Transliterate maps each Latin letter to its Cyrillic entry and keeps spaces and
            // case, so "Open the door" becomes this text.
            Assert.Equal("Опен тхе доор", results[0].Target);
        }

        // Pointed at a listener that nobody else uses: an empty batch must not connect at all.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // The listener is started but never accepts; Pending stays false only if no connection
        // attempt reached it, so an empty batch must return without sending any request.
        listener.Start();
        try
        {
            using var idle = new BackendClient($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            Assert.Empty(await idle.TranslateAsync(Array.Empty<TranslationRequest>(), CancellationToken.None));
            Assert.False(listener.Pending());
        }
        finally
        {
            listener.Stop();
        }
    }
}
