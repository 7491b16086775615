using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Services;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class SettingsPage : BaseWindow
    {
        private readonly Window _owner;
        private readonly bool _showOwnerOnClose;

        public SettingsPage(Window owner, int selectedTabIndex, bool showOwnerOnClose, bool refreshSubscriptionOnOpen)
        {
            InitializeComponent();
            WindowCaptureProtection.InitializeWindowProtection(this);
            _owner = owner;
            _showOwnerOnClose = showOwnerOnClose;
            SettingsTabControl.SelectedIndex = selectedTabIndex;
            CaptureProtectionCheckBox.IsChecked = SettingsService.Instance.IsCaptureProtectionEnabled();
            LoadDisplay();
            LoadSubscriptionStatus(refreshSubscriptionOnOpen);
        }

        private void LoadDisplay()
        {
            var savedDisplay = SettingsService.Instance.GetSelectedDisplay();
            var screens = System.Windows.Forms.Screen.AllScreens;
            var index = Array.FindIndex(screens, s => s.DeviceName == savedDisplay);
            DisplayNameText.Text = string.IsNullOrEmpty(savedDisplay) ? "None selected" : savedDisplay;
            DisplayScreenText.Text = index < 0
                ? "Not connected"
                : $"Display {index + 1} ({screens[index].Bounds.Width}x{screens[index].Bounds.Height}{(screens[index].Primary ? ", primary" : "")})";
        }

        private async void LoadSubscriptionStatus(bool forceRefresh)
        {
            try
            {
                var response = await ProxyClient.Instance.GetSubscriptionStatusAsync(forceRefresh);
                if (response.Success && response.Data != null)
                {
                    PlanText.Text = $"Plan: {(string.IsNullOrEmpty(response.Data.PlanId) ? "None" : response.Data.PlanId)}";
                    StatusText.Text = $"Status: {(response.Data.IsActive ? "Active" : "Inactive")}";
                    ExpiresText.Text = $"Expires: {(response.Data.ExpiresAt.HasValue ? response.Data.ExpiresAt.Value.ToLocalTime().ToString("d") : "-")}";
                }
                else
                {
                    PlanText.Text = response.Error ?? "Unable to load subscription status.";
                }
            }
            catch (Exception ex)
            {
                PlanText.Text = $"Unable to load subscription status: {ex.Message}";
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CaptureProtectionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SettingsService.Instance.SetCaptureProtectionEnabled(CaptureProtectionCheckBox.IsChecked == true);
        }

        private async void DisableAutoRenewalButton_Click(object sender, RoutedEventArgs e)
        {
            DisableAutoRenewalButton.IsEnabled = false;
            try
            {
                var response = await ProxyClient.Instance.DisableAutoRenewalAsync();
                if (response.Success && response.Data != null)
                {
                    NotificationService.ShowSuccess(response.Data.Message ?? "Auto-renewal has been disabled.", "Auto-Renewal");
                }
                else
                {
                    NotificationService.ShowError(response.Error ?? "Failed to disable auto-renewal.", "Auto-Renewal");
                }
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"An error occurred while disabling auto-renewal: {ex.Message}", "Auto-Renewal");
            }
            finally
            {
                DisableAutoRenewalButton.IsEnabled = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The owner may have closed meanwhile (a hidden SubscriptionPage goes on polling); a closed window cannot be shown
            if (_showOwnerOnClose && Application.Current.Windows.OfType<Window>().Contains(_owner))
            {
                _owner?.Show();
            }
        }
    }
}
