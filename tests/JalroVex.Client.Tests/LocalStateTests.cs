/*
 * Checks that Session, AppConfig and TranslationCache keep their state on disk and read it back
 * through fresh instances. A module initializer points the per-user data folder at a new temporary
 * directory before any test runs. The cache tests use GUID game ids, so their files never collide
 * with each other.
 */
using System.Runtime.CompilerServices;
using JalroVex.Client.Config;
using JalroVex.Client.Services;
using Xunit;

namespace JalroVex.Client.Tests;

internal static class TempAppData
{
    /// <summary>LocalApplicationData follows XDG_DATA_HOME here, so no test touches the user's files.</summary>
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("jalrovex-tests").FullName);
}

public sealed class LocalStateTests
{
    [Fact]
    public void Session_keeps_saved_values_over_defaults_and_clear_drops_only_the_token()
    {
        var defaults = new AppConfig { GameId = "default-game", FontSize = 20 };
        // Fields never set on the session, such as FontSize, come from these defaults when it is
        // loaded.
        var session = Session.Load(defaults);
        session.Email = "player@example.com";
        session.GameId = "sample-quest";
        session.HotkeyMods = 0;
        session.Token = "token";
        session.Save();

        var loaded = Session.Load(defaults);
        Assert.Equal("player@example.com", loaded.Email);
        Assert.Equal("sample-quest", loaded.GameId);
        // A zero is stored and read back, not replaced by a default.
        Assert.Equal(0, loaded.HotkeyMods);
        Assert.Equal(20, loaded.FontSize);

        // No Save follows, so Clear must write the file itself for the reload below to see the
        // empty token.
        loaded.Clear();
        var cleared = Session.Load(defaults);
        Assert.Equal("", cleared.Token);
        Assert.Equal("player@example.com", cleared.Email);
    }

    [Fact]
    public void Config_reads_appsettings_next_to_the_program_and_keeps_defaults_for_absent_keys()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The lower-case key shows that names are matched without regard to case; GameId is
        // absent, so its default stays.
        File.WriteAllText(path, """{ "pollintervalms": 900, "BackendUrl": "http://127.0.0.1:9999" }""");
        try
        {
            var config = AppConfig.Load();
            Assert.Equal(900, config.PollIntervalMs);
            Assert.Equal("http://127.0.0.1:9999", config.BackendUrl);
            Assert.Equal("sample-rpg", config.GameId);
        }
        finally
        {
            // Deleting the file in finally keeps it from reaching other tests, and the reload
            // after it falls back to the default of 700.
            File.Delete(path);
        }
        Assert.Equal(700, AppConfig.Load().PollIntervalMs);
    }

    [Fact]
    public void Cache_is_kept_per_game_across_instances()
    {
        var game = Guid.NewGuid().ToString("N");
        var cache = new TranslationCache(game);
        cache.Set("Open the door", "Відчини двері");
        cache.Flush();

        Assert.True(new TranslationCache(game).TryGet("Open the door", out var target));
        Assert.Equal("Відчини двері", target);
        Assert.False(new TranslationCache(game + "-other").TryGet("Open the door", out _));
    }

    [Fact]
    public void Cache_writes_itself_out_every_twenty_sets()
    {
        var game = Guid.NewGuid().ToString("N");
        var cache = new TranslationCache(game);
        // No Flush is called, so the twentieth Set alone must write the cache out for a new
        // instance to see it.
        for (int i = 0; i < 20; i++) cache.Set($"line {i}", $"рядок {i}");

        Assert.True(new TranslationCache(game).TryGet("line 19", out var target));
        Assert.Equal("рядок 19", target);
    }
}
