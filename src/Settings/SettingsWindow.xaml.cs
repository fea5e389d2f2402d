using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalroVex.Client.Config;
using JalroVex.Client.Models;
using JalroVex.Client.Services;

namespace JalroVex.Client.Settings;

// The program's main window: the signed-in account, the game to translate and sign-out. Closing it
// ends the program.
public partial class SettingsWindow : Window
{
    private readonly BackendClient _backend;
    private readonly Session       _session;
    private readonly App           _app;

    public SettingsWindow(BackendClient backend, Session session, App app)
    {
        _backend = backend;
        _session = session;
        _app     = app;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var me = await _backend.GetMeAsync(CancellationToken.None);
        AccountText.Text = me is null
            ? "Не вдалося отримати дані облікового запису."
            : $"{me.User.Email} · тариф: {me.User.Plan}";

        // An empty list (none, or the request failed) leaves the current game as it is.
        var games = await _backend.ListGamesAsync(CancellationToken.None);
        GameBox.ItemsSource  = games;
        GameBox.SelectedItem = games.FirstOrDefault(g => g.Id == _session.GameId);
    }

    private void Game_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting the current game while the list is filled restarts nothing.
        if (GameBox.SelectedItem is not GameSummary game || game.Id == _session.GameId) return;
        _session.GameId = game.Id;
        _session.Save();
        _app.StartTranslation(game.Id);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        LogoutBtn.IsEnabled = false;
        await _backend.LogoutAsync(CancellationToken.None);
        _backend.SetToken(null);
        _session.Clear();
        // Another account may sign in, so its data is read again.
        if (await _app.SignInAgainAsync()) await LoadAsync();
        LogoutBtn.IsEnabled = true;
    }
}
