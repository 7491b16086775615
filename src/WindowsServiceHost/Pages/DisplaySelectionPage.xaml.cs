using System;
using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Services;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class DisplaySelectionPage : BaseWindow
    {
        private readonly System.Windows.Forms.Screen[] _screens = System.Windows.Forms.Screen.AllScreens;

        public DisplaySelectionPage()
        {
            InitializeComponent();
            WindowCaptureProtection.InitializeWindowProtection(this);
            for (int i = 0; i < _screens.Length; i++)
            {
                var bounds = _screens[i].Bounds;
                DisplayListBox.Items.Add($"Display {i + 1} ({bounds.Width}x{bounds.Height}{(_screens[i].Primary ? ", primary" : "")})");
            }

            var savedDisplay = SettingsService.Instance.GetSelectedDisplay();
            var savedIndex = Array.FindIndex(_screens, s => s.DeviceName == savedDisplay);
            DisplayListBox.SelectedIndex = savedIndex >= 0 ? savedIndex : Array.FindIndex(_screens, s => s.Primary);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SettingsSubscriptionLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settingsWindow = new SettingsPage(this, 2, true, true);
                settingsWindow.Show();
                this.Hide();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"Error opening settings: {ex.Message}", "Error");
            }
        }

        private async void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            if (DisplayListBox.SelectedIndex < 0)
            {
                return;
            }

            SettingsService.Instance.SetSelectedDisplay(_screens[DisplayListBox.SelectedIndex].DeviceName);
            if (!ProxyClient.Instance.IsDemoMode)
            {
                NotificationService.ShowSuccess($"{DisplayListBox.SelectedItem} selected.", "Display Selected");
                return;
            }

            ContinueButton.IsEnabled = false;
            try
            {
                var response = await ProxyClient.Instance.StartDemoSessionAsync();
                if (response.Success && response.Data != null)
                {
                    NotificationService.ShowInfo(response.Data.Message ?? $"Your {response.Data.DurationMinutes}-minute demo has started.", "Demo Started");
                }
                else
                {
                    NotificationService.ShowError(response.Error ?? "Failed to start the demo session.", "Demo Error");
                }
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"An error occurred while starting the demo: {ex.Message}", "Demo Error");
            }
            finally
            {
                ContinueButton.IsEnabled = true;
            }
        }
    }
}
