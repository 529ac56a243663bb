using System.Windows;

namespace SelfProvisionUI
{
    /// <summary>
    /// The program: starts with MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
