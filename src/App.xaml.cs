using System.Windows;

namespace MandelBrowser
{
    public partial class App : Application
    {
    }
}
