using System.Windows;

namespace SoundLevel
{
    /// <summary>
    /// The application: starts MainWindow and holds the language dictionaries.
    /// </summary>
    public partial class App : Application
    {
    }
}
