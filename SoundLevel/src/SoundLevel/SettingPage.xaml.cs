using System.Windows;

namespace SoundLevel
{
    /// <summary>
    /// The settings dialog; MainWindow fills it, handles its buttons and saves it.
    /// </summary>
    public partial class SettingPage : Window
    {
        public SettingPage()
        {
            InitializeComponent();
        }
    }
}
