using System.Windows;
using System.Windows.Input;
using BraroRix.Base;
using BraroRix.Utils;

namespace BraroRix
{
    public partial class WelcomePage : BaseWindow
    {
        public WelcomePage()
        {
            InitializeComponent();
            WindowCaptureProtection.InitializeWindowProtection(this);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            new LoginPage().Show();
            Close();
        }
    }
}
