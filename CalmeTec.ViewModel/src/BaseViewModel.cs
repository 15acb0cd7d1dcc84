/*
 * Shared base for the view models, adding nothing to MvvmLight's ViewModelBase.
 */
using System.Security;
using GalaSoft.MvvmLight;
using System.Security.Permissions;

namespace CalmeTec.ViewModel
{
    public class BaseViewModel : ViewModelBase
    {
    }
}
