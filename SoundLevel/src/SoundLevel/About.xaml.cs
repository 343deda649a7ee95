using System.Windows;

namespace SoundLevel
{
    /// <summary>
    /// The About window; MainWindow fills in the version and build time.
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }
    }
}
