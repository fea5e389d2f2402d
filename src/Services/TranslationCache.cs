/*
 * Keeps one game's translations in memory and stores them in a JSON file named after the game id
 * under the local application-data folder. Entries are keyed by a hash of the source text. The
 * constructor loads any existing file. Set saves the whole map once 20 changes have built up since
 * the last Flush, so callers must call Flush themselves to save fewer than that.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalroVex.Client.Services;

/// <summary>
/// Persists source→target translation pairs.
/// Per-game JSON; thread-safe (ConcurrentDictionary) + batch-flush every N=20 writes.
/// </summary>
public sealed class TranslationCache
{
    private readonly ConcurrentDictionary<string, string> _map = new();
    private readonly string _path;
    private int _dirtySinceFlush;

    public TranslationCache(string gameId)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ukrainizator", "cache");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, $"{gameId}.json");
        Load();
    }

    private static string Key(string source)
    {
        // The key is the first 16 hex characters of the SHA-256 of the UTF-8 text, so the file
        // holds hashes rather than source strings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16];
    }

    public bool TryGet(string source, out string target)
    {
        if (_map.TryGetValue(Key(source), out var value))
        {
            target = value;
            return true;
        }

        target = string.Empty;
        return false;
    }

    public void Set(string source, string target)
    {
        _map[Key(source)] = target;
        // The counter is atomic, so concurrent calls agree on when it reaches 20; for example, the
        // 20th Set after a flush triggers the next one.
        if (Interlocked.Increment(ref _dirtySinceFlush) >= 20) Flush();
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;

        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
            if (dict == null) return;
            foreach (var (k, v) in dict) _map[k] = v;
        }
        catch
        {
            // Corrupt/empty cache file — вернём empty cache, не падаем.
        }
    }

    public void Flush()
    {
        try
        {
            // The counter is reset before writing, so after a failed write those changes are not
            // retried until another 20 Sets arrive.
            Interlocked.Exchange(ref _dirtySinceFlush, 0);
            File.WriteAllText(_path, JsonSerializer.Serialize(_map));
        }
        catch
        {
            // Disk-write failures don't crash the overlay loop, they just drop a cache write.
        }
    }
}
