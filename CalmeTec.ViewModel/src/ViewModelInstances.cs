/*
 * Hands out view models. The main window view model is created on first request and shared. Every
 * other property returns a new instance on each access, so callers that want shared state must
 * keep their own reference.
 */
using CalmeTec.Core;

namespace CalmeTec.ViewModel
{
    public class ViewModelInstances
    {
        static MainWindowViewModel _mainPageVM = null;
        public static MainWindowViewModel GetMainPageInstance()
        {
            // EnterPageViewModel and OptimizedImageViewModel both reach the same list through this
            // instance.
            if (_mainPageVM == null)
                _mainPageVM = new MainWindowViewModel();

            return _mainPageVM;
        }

        public static ApplyOptimizationViewModel ApplyInstance
        {
            get
            {
                return new ApplyOptimizationViewModel();
            }
        }

        public static SettingsViewModel SettingsInstance
        {
            get
            {
                return new SettingsViewModel();
            }
        }

        public static LicenseViewModel LicenseInstance
        {
            get
            {
                return new LicenseViewModel();
            }
        }

        public static EnterPageViewModel EnterPageInstance
        {
            get
            {
                return new EnterPageViewModel();
            }
        }
    }
}
