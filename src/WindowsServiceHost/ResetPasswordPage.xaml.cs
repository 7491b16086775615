using System;
using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Services;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class ResetPasswordPage : BaseWindow
    {
        private readonly ProxyClient _proxyClient;
        private readonly SettingsService _settingsService;

        public ResetPasswordPage()
        {
            InitializeComponent();
            _proxyClient = ProxyClient.Instance;
            _settingsService = SettingsService.Instance;
            
            // Initialize window capture protection
            WindowCaptureProtection.InitializeWindowProtection(this);
            
            // Initialize fields
            Loaded += (s, e) =>
            {
                // Pre-fill email if remembered
                var rememberedEmail = _settingsService.GetRememberedEmail();
                if (!string.IsNullOrEmpty(rememberedEmail))
                {
                    EmailTextBox.Text = rememberedEmail;
                }
                
                EmailTextBox.Focus();
            };

            // Handle Enter key
            EmailTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    ResetButton_Click(s, e);
                }
            };
        }

        // Title bar dragging and window controls
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Double-click to maximize/restore window
                if (WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                }
                else
                {
                    WindowState = WindowState.Maximized;
                }
            }
            else
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToLogin();
        }

        private void BackToLoginLink_Click(object sender, RoutedEventArgs e)
        {
            NavigateToLogin();
        }

        private void NavigateToLogin()
        {
            new LoginPage().Show();
            this.Close();
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
            {
                NotificationService.ShowWarning("Please enter your email address.", "Reset Password");
                return;
            }

            try
            {
                SetControlsEnabled(false);
                ResetButton.Content = "Sending...";

                var response = await _proxyClient.ForgotPasswordAsync(EmailTextBox.Text);

                if (response.Success)
                {
                    // Show success message
                    NotificationService.ShowSuccess("Password reset instructions have been sent to your email. Please check your inbox.", "Reset Password");
                    
                    // Navigate back to login page after successful reset
                    NavigateToLogin();
                }
                else
                {
                    // Parse error message to provide more user-friendly guidance
                    var errorMessage = response.Error ?? "Failed to send reset instructions. Please try again.";
                    
                    // Check for specific OAuth/social login errors
                    if (errorMessage.Contains("SOCIAL_AUTH_USER", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "This account was created using social login (Google/Microsoft).\n\n" +
                                     "You don't need a password for this account.\n\n" +
                                     "Please log in using the social login button instead.";
                    }
                    else if (errorMessage.Contains("USER_NOT_FOUND", StringComparison.OrdinalIgnoreCase) ||
                             errorMessage.Contains("Email not found", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "No account found with this email address.\n\n" +
                                     "Please check your email or create a new account.";
                    }
                    else if (errorMessage.Contains("EMAIL_NOT_VERIFIED", StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessage = "Please verify your email address first.\n\n" +
                                     "Check your inbox for the verification email.";
                    }
                    else if (errorMessage.Contains("Google") || errorMessage.Contains("Microsoft") ||
                             errorMessage.Contains("signed up with") || errorMessage.Contains("OAuth"))
                    {
                        // Provide a helpful message for OAuth users
                        NotificationService.ShowWarning(errorMessage, "Password Reset Not Available");
                        NavigateToLogin();
                        return;
                    }
                    
                    // Handle server connectivity issues
                    if (errorMessage.Contains("<html>") || errorMessage.Contains("<!DOCTYPE"))
                    {
                        if (errorMessage.Contains("503"))
                        {
                            errorMessage = "Server is temporarily unavailable. Please try again in a few moments.";
                        }
                        else if (errorMessage.Contains("502") || errorMessage.Contains("Bad Gateway"))
                        {
                            errorMessage = "Server is experiencing connectivity issues. Please try again later.";
                        }
                        else if (errorMessage.Contains("500") || errorMessage.Contains("Internal Server Error"))
                        {
                            errorMessage = "Server error occurred. Please try again later.";
                        }
                        else
                        {
                            errorMessage = "Unable to connect to server. Please check your internet connection and try again.";
                        }
                    }
                    
                    NotificationService.ShowError(errorMessage, "Reset Password Failed");
                }
            }
            catch (Exception)
            {
                NotificationService.ShowError("An error occurred while processing your request. Please try again later.", "Reset Password Error");
            }
            finally
            {
                SetControlsEnabled(true);
                ResetButton.Content = "Send Reset Instructions";
            }
        }

        private void SetControlsEnabled(bool enabled)
        {
            EmailTextBox.IsEnabled = enabled;
            ResetButton.IsEnabled = enabled;
        }
    }
}
