using System.Windows;
using JalroVex.Client.Auth;
using JalroVex.Client.Config;
using JalroVex.Client.Overlay;
using JalroVex.Client.Services;
using JalroVex.Client.Settings;

namespace JalroVex.Client;

// The program's start: signs in, shows the overlay and the Settings window, and runs translation
// for the session's game. The login window opens first, so only an explicit Shutdown ends the
// program (ShutdownMode in App.xaml).
public partial class App : Application
{
    private AppConfig _config = null!;
    private Session _session = null!;
    private BackendClient _backend = null!;
    private OverlayWindow _overlay = null!;
    private TranslationOrchestrator? _orchestrator;
    private CancellationTokenSource? _loop;

    private async void App_Startup(object sender, StartupEventArgs e)
    {
        _config = AppConfig.Load();
        _session = Session.Load(_config);
        _backend = new BackendClient(_session.BackendUrl);
        _backend.SetToken(_session.Token);

        if (!await SignInAsync())
        {
            Shutdown();
            return;
        }

        _overlay = new OverlayWindow(_session.FontSize);
        _overlay.Show();
        if (!StartTranslation(_session.GameId)) return;

        var hotkey = new GlobalHotkey(_overlay);
        hotkey.Pressed += TranslateNow;
        // The hotkey hooks the overlay's window, so it is let go while that window still exists:
        // Exit comes only after Shutdown has closed every window.
        _overlay.Closing += (_, _) => hotkey.Dispose();
        // The automatic loop runs either way; only the on-demand translation is lost.
        if (!hotkey.Rebind((uint)_session.HotkeyMods, (uint)_session.HotkeyKey))
            MessageBox.Show("Гаряча клавіша зайнята іншою програмою. Автоматичний переклад працює і без неї.", "JalroVex");

        var settings = new SettingsWindow(_backend, _session, this);
        settings.Closed += (_, _) => Shutdown();
        MainWindow = settings;
        settings.Show();
    }

    private void App_Exit(object sender, ExitEventArgs e)
    {
        // RunAsync flushes the cache when cancelled.
        _loop?.Cancel();
        _backend?.Dispose();
    }

    /// <summary>
    /// A stored token that the backend still accepts skips the login window; false when the login
    /// window was closed without signing in.
    /// </summary>
    private async Task<bool> SignInAsync()
    {
        if (_session.Token.Length > 0 && await _backend.GetMeAsync(CancellationToken.None) is not null) return true;
        var login = new LoginWindow(_backend, _session);
        login.ShowDialog();
        return login.Succeeded;
    }

    /// <summary>After a sign-out: translation stops until the user signs in again, or the program ends.</summary>
    internal async Task<bool> SignInAgainAsync()
    {
        StopTranslation();
        if (!await SignInAsync())
        {
            Shutdown();
            return false;
        }
        return StartTranslation(_session.GameId);
    }

    /// <summary>
    /// Replaces the running translation loop with one for gameId, with that game's own cache; false
    /// when the program ends instead.
    /// </summary>
    internal bool StartTranslation(string gameId)
    {
        StopTranslation();
        IOcrEngine ocr;
        try
        {
            ocr = new WindowsOcrEngine(_session.OcrLanguage);
        }
        catch (InvalidOperationException ex)
        {
            // No OCR language pack: the message tells the user what to install.
            MessageBox.Show(ex.Message, "JalroVex");
            Shutdown();
            return false;
        }

        var loop = new CancellationTokenSource();
        var capture = new OverlayAwareCapture(new GdiScreenCapture(), _overlay);
        // The loop runs on a polling thread, so drawing goes through the overlay's dispatcher. A
        // stopped loop may still be mid-tick; the token keeps its late result off the overlay.
        var orchestrator = new TranslationOrchestrator(capture, ocr, _backend, new TranslationCache(gameId), _config, gameId,
            (items, size, frame) => _overlay.Dispatcher.Invoke(() =>
            {
                if (!loop.IsCancellationRequested) _overlay.Render(items, size, frame);
            }),
            busy => _overlay.Dispatcher.Invoke(() =>
            {
                if (busy) _overlay.ShowLoader();
                else _overlay.HideLoader();
            }));
        _loop = loop;
        _orchestrator = orchestrator;
        Task.Run(() => orchestrator.RunAsync(loop.Token));
        return true;
    }

    private void StopTranslation()
    {
        _loop?.Cancel();
        _loop = null;
        _orchestrator = null;
        _overlay.Clear();
    }

    private void TranslateNow()
    {
        // Pressed is raised on the UI thread; the work runs off it, like the loop.
        var orchestrator = _orchestrator;
        var loop = _loop;
        if (orchestrator is null || loop is null) return;
        Task.Run(() => orchestrator.TranslateNowAsync(loop.Token));
    }
}
