using System;
using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Services;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class LoginPage : BaseWindow
    {
        private readonly ProxyClient _proxyClient;
        private readonly SettingsService _settingsService;

        public LoginPage()
        {
            InitializeComponent();
            WindowCaptureProtection.InitializeWindowProtection(this);
            _proxyClient = ProxyClient.Instance;
            _settingsService = SettingsService.Instance;
            EmailTextBox.Text = _settingsService.GetRememberedEmail() ?? string.Empty;
            PasswordInput.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter && LoginButton.IsEnabled)
                {
                    LoginButton_Click(s, e);
                }
            };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            new WelcomePage().Show();
            Close();
        }

        private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
        {
            new ResetPasswordPage().Show();
            Close();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(PasswordInput.Password))
            {
                NotificationService.ShowWarning("Please enter your email and password.", "Log In");
                return;
            }

            LoginButton.IsEnabled = false;
            try
            {
                var response = await _proxyClient.LoginAsync(email, PasswordInput.Password);
                if (!response.Success)
                {
                    NotificationService.ShowError(response.Error ?? "Login failed. Please try again.", "Log In Failed");
                    return;
                }

                _settingsService.SetRememberedEmail(email);
                Window nextPage = await _proxyClient.HasActiveSubscriptionAsync() ? new DisplaySelectionPage() : new SubscriptionPage();
                nextPage.Show();
                Close();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"An error occurred while logging in: {ex.Message}", "Log In Error");
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }
    }
}
