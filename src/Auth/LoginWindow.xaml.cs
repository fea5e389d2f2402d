/*
 * Code-behind for a login and signup dialog. It fills the email and server fields from the
 * session, checks the credentials, points the backend at the typed server, and calls login or
 * signup. On success it stores the token, email and base URL in the session, saves it and closes
 * with Succeeded set. While a call runs, SetBusy disables both buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;
using JalroVex.Client.Config;
using JalroVex.Client.Services;

namespace JalroVex.Client.Auth;

public partial class LoginWindow : Window
{
    private readonly BackendClient _backend;
    private readonly Session       _session;

    /// <summary>true after a successful login or signup.</summary>
    public bool Succeeded { get; private set; }

    public LoginWindow(BackendClient backend, Session session)
    {
        _backend = backend;
        _session = session;
        InitializeComponent();

        EmailBox.Text  = session.Email;
        ServerBox.Text = session.BackendUrl;
        // Once the window loads, focus goes to email if it is blank, otherwise to password.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(EmailBox.Text)) EmailBox.Focus();
            else PassBox.Focus();
        };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Pass_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check stops Enter from starting a second request while a call is running;
        // the task is discarded because SubmitAsync handles its own errors.
        if (e.Key == Key.Enter && LoginBtn.IsEnabled) _ = SubmitAsync(isSignup: false);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)  => await SubmitAsync(isSignup: false);
    private async void Signup_Click(object sender, RoutedEventArgs e) => await SubmitAsync(isSignup: true);

    private async Task SubmitAsync(bool isSignup)
    {
        string email = EmailBox.Text.Trim();
        string pass  = PassBox.Password;
        string server = ServerBox.Text.Trim();

        // Email is trimmed but the password is used exactly as typed, so a password of only spaces
        // passes this check.
        if (email.Length == 0 || pass.Length == 0)
        {
            ShowError("Введіть email і пароль.");
            return;
        }

        // Point the client at the chosen server before calling it.
        if (server.Length > 0) _backend.SetBaseUrl(server);

        SetBusy(true);
        try
        {
            var auth = isSignup
                ? await _backend.SignupAsync(email, pass, TermsCheck.IsChecked == true, CancellationToken.None)
                : await _backend.LoginAsync(email, pass, CancellationToken.None);

            _backend.SetToken(auth.Token);
            _session.Token      = auth.Token;
            _session.Email      = auth.User.Email;
            // BaseUrl is read back from the client, so a URL is saved even when the server box was
            // left empty.
            _session.BackendUrl = _backend.BaseUrl;
            _session.Save();

            Succeeded = true;
            Close();
        }
        catch (BackendException ex)
        {
            // Backend errors show their own message; any other exception shows a generic
            // connection error.
            ShowError(ex.Message);
        }
        catch (Exception)
        {
            ShowError("Не вдалося зʼєднатися із сервером.");
        }
        finally
        {
            // This runs after success too, so the buttons are re-enabled as the window closes.
            SetBusy(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text       = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        LoginBtn.IsEnabled  = !busy;
        SignupBtn.IsEnabled = !busy;
        LoginBtn.Content    = busy ? "Зачекайте…" : "Увійти";
        if (busy) ErrorText.Visibility = Visibility.Collapsed;
    }
}
