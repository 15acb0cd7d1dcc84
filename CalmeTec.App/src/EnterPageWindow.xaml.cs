using System.Windows;
using CalmeTec.ViewModel;

namespace CalmeTec.App
{
    /// <summary>
    /// Takes a web page address; closes once the page's images are in the main list.
    /// </summary>
    public partial class EnterPageWindow : Window
    {
        public EnterPageWindow()
        {
            InitializeComponent();
            var vm = ViewModelInstances.EnterPageInstance;
            vm.Close += (sender, e) => Close();
            DataContext = vm;
        }
    }
}
