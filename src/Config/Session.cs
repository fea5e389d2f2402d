/*
 * Load builds a session from AppConfig defaults and then overlays only the stored values that pass
 * its checks. Save writes every field back, and Clear resets the token and persists that change.
 * Before the token is written, it is encrypted with Windows DPAPI for the current user, and it is
 * decrypted on load. Any encryption, decryption, read or parse failure yields an empty token or
 * the defaults rather than an exception.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;

namespace JalroVex.Client.Config;

// Local session cache: backend URL, protected token, email, last game id,
// OCR language, overlay font size and the hotkey.
// Stored per-user under Local AppData.
public sealed class Session
{
    /// <summary>
    /// The folder is created on every access, so both Load and Save can rely on it existing.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalroVex");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "session.json");
        }
    }

    public string BackendUrl { get; set; } = "http://localhost:8787";
    public string Token { get; set; } = "";
    public string Email { get; set; } = "";
    public string GameId { get; set; } = "sample-rpg";
    public string OcrLanguage { get; set; } = "en";
    public double FontSize { get; set; } = 18;
    public int HotkeyMods { get; set; } = 0x0003; // MOD_ALT | MOD_CONTROL
    public int HotkeyKey { get; set; } = 0x54;    // 'T'

    public static Session Load(AppConfig defaults)
    {
        // Config defaults go in first, so a missing, corrupt or partial session file still yields
        // a usable session.
        var session = new Session { BackendUrl = defaults.BackendUrl, GameId = defaults.GameId, OcrLanguage = defaults.OcrLanguage, FontSize = defaults.FontSize };
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var stored = JsonSerializer.Deserialize<Persisted>(json);
                if (stored is not null)
                {
                    if (!string.IsNullOrWhiteSpace(stored.BackendUrl)) session.BackendUrl = stored.BackendUrl;
                    if (!string.IsNullOrWhiteSpace(stored.Email)) session.Email = stored.Email;
                    if (!string.IsNullOrWhiteSpace(stored.GameId)) session.GameId = stored.GameId;
                    if (!string.IsNullOrWhiteSpace(stored.OcrLanguage)) session.OcrLanguage = stored.OcrLanguage;
                    // The pattern rejects null, zero and negative sizes; for example, a stored 0
                    // leaves the default of 18 in place.
                    if (stored.FontSize is > 0) session.FontSize = stored.FontSize.Value;
                    // Unlike HotkeyKey, zero is accepted here, so a stored 0 (no modifiers)
                    // overrides the default 0x0003.
                    if (stored.HotkeyMods is not null) session.HotkeyMods = stored.HotkeyMods.Value;
                    if (stored.HotkeyKey is > 0) session.HotkeyKey = stored.HotkeyKey.Value;
                    // This always runs, so a missing or undecryptable token leaves Token as the
                    // empty string.
                    session.Token = Unprotect(stored.TokenProtected);
                }
            }
        }
        catch
        {
            // Corrupt session file is non-fatal; start fresh.
        }

        return session;
    }

    public void Save()
    {
        try
        {
            var stored = new Persisted
            {
                BackendUrl = BackendUrl,
                TokenProtected = Protect(Token),
                Email = Email,
                GameId = GameId,
                OcrLanguage = OcrLanguage,
                FontSize = FontSize,
                HotkeyMods = HotkeyMods,
                HotkeyKey = HotkeyKey
            };
            // The whole file is replaced on each save, with the token stored only in its protected
            // Base64 form.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(stored));
        }
        catch
        {
            // Cache writes are best-effort.
        }
    }

    /// <summary>
    /// Only the token is reset; URL, email, game, language, font size and hotkey are kept and
    /// saved.
    /// </summary>
    public void Clear()
    {
        Token = "";
        Save();
    }

    private static string? Protect(string token)
    {
        // An empty token becomes null, which Unprotect maps back to the empty string on the next
        // load.
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This reverses Protect: Base64 decode, DPAPI decrypt for the current user, then UTF-8 decode.
    /// Bad Base64 or data from another user yields the empty string.
    /// </summary>
    private static string Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return "";
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// This is the on-disk shape; nullable members let Load tell absent values apart from real
    /// ones.
    /// </summary>
    private sealed class Persisted
    {
        public string? BackendUrl { get; set; }
        public string? TokenProtected { get; set; }
        public string? Email { get; set; }
        public string? GameId { get; set; }
        public string? OcrLanguage { get; set; }
        public double? FontSize { get; set; }
        public int? HotkeyMods { get; set; }
        public int? HotkeyKey { get; set; }
    }
}
