using System.Windows;

namespace BraroRix
{
    public partial class App : Application
    {
    }
}
