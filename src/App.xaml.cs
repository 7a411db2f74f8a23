using System.Windows;

namespace TeldeRa
{
    public partial class App : Application
    {
    }
}
