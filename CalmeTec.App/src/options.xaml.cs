using System.Windows;
using CalmeTec.ViewModel;

namespace CalmeTec.App
{
    /// <summary>
    /// Edits the settings of the SettingsViewModel that the caller sets as DataContext.
    /// </summary>
    public partial class options : Window
    {
        public options()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ((SettingsViewModel)DataContext).SaveCurrentSettings();
            Close();
        }
    }
}
