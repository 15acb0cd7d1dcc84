/*
 * Hosts the licence entry form: Initialize hands it a LicenseViewModel as DataContext and closes
 * the window whenever that view model raises CloseEvent.
 */
using System.Windows;
using CalmeTec.ViewModel;

namespace CalmeTec.App
{
    /// <summary>
    /// Enters and registers a licence key.
    /// </summary>
    public partial class enterlicense : Window
    {
        public enterlicense()
        {
            InitializeComponent();
        }

        public void Initialize(LicenseViewModel vm)
        {
            DataContext = vm;
            vm.CloseEvent += (sender, e) => Close();
        }
    }
}
