/*
 * Holds startup defaults read from appsettings.json in the application's base directory, using the
 * built-in property values when the file is missing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace JalroVex.Client.Config;

public sealed class AppConfig
{
    public string BackendUrl { get; init; } = "http://localhost:8787";
    public string GameId { get; init; } = "sample-rpg";
    public string OcrLanguage { get; init; } = "en";
    public int PollIntervalMs { get; init; } = 700;
    public int MinIntervalMs { get; init; } = 350;
    public int MaxIntervalMs { get; init; } = 2500;
    public int MinBackendGapMs { get; init; } = 500;
    public int MinConfidenceChars { get; init; } = 2;
    public double FontSize { get; init; } = 18;

    public static AppConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path))
        {
            return new AppConfig();
        }

        var json = File.ReadAllText(path);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Property names match regardless of case, and keys absent from the file keep their
        // initializer values; a JSON null literal falls back to a fresh default instance.
        return JsonSerializer.Deserialize<AppConfig>(json, options) ?? new AppConfig();
    }
}
