using System.Windows;
using CalmeTec.ViewModel;

namespace CalmeTec.App
{
    /// <summary>
    /// Applies the optimizations with the ApplyOptimizationViewModel that the caller sets as
    /// DataContext.
    /// </summary>
    public partial class apply : Window
    {
        public apply()
        {
            InitializeComponent();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ((ApplyOptimizationViewModel)DataContext).Apply();
            Close();
        }
    }
}
