using System.Windows;
using CalmeTec.ViewModel;

namespace CalmeTec.App
{
    /// <summary>
    /// Shows an original image beside its optimized copy.
    /// </summary>
    public partial class showdiff : Window
    {
        public showdiff(string originalPath, string optimizedPath)
        {
            InitializeComponent();
            DataContext = new DifferenceViewModel(originalPath, optimizedPath);
        }
    }
}
