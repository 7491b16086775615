using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Models;
using BraroRix.Services;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class UpgradeWindow : BaseWindow
    {
        private readonly VersionMismatchResponse _response;

        public UpgradeWindow(VersionMismatchResponse response)
        {
            InitializeComponent();
            WindowCaptureProtection.InitializeWindowProtection(this);
            _response = response;
            ErrorText.Text = response.Error;
            ClientVersionText.Text = $"Your version: {response.ClientVersion}";
            ServerVersionText.Text = $"Server version: {response.ServerVersion}";
            MinimumVersionText.Text = $"Minimum version: {response.MinimumClientVersion}";
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _response.UpgradeUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"Unable to open the download page: {ex.Message}", "Update Error");
            }
        }
    }
}
