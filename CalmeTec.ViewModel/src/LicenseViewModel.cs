/*
 * Edits and activates a license code. RegisterCommand starts a background thread that calls
 * SettingsUtil.ActivateLicense with LicenseText. Depending on the result, that thread fills either
 * SuccessText or ErrorText with the returned message. On success the code is also stored in the
 * current settings and written to file, and IsBusy covers the whole attempt.
 */
using System;
using GalaSoft.MvvmLight.Command;
using System.Windows.Threading;
using CalmeTec.Core;
using System.Threading;
using System.Windows.Input;

namespace CalmeTec.ViewModel
{
    public class LicenseViewModel : BaseViewModel
    {
        /// <summary>
        /// Prefills the box with the code already saved in the settings.
        /// </summary>
        public LicenseViewModel()
        {
            LicenseText = SettingsUtil.Current.LicenseCode;
        }

        public event EventHandler CloseEvent;
        void RaiseClose()
        {
            if (CloseEvent != null)
                CloseEvent(this, EventArgs.Empty);
        }

        #region LicenseText (Notify)

        private string _licText;

        public string LicenseText
        {
            get
            {
                return _licText;
            }
            // HasLicenseText is derived from this value, so its change is raised here too.
            set
            {
                _licText = value;
                RaisePropertyChanged("LicenseText");
                RaisePropertyChanged("HasLicenseText");
            }
        }

        #endregion

        #region ErrorText (Notify)

        private string _errorText;

        public string ErrorText
        {
            get
            {
                return _errorText;
            }
            set
            {
                _errorText = value;
                RaisePropertyChanged("ErrorText");
            }
        }

        #endregion

        #region SuccessText (Notify)

        private string _successText;

        public string SuccessText
        {
            get
            {
                return _successText;
            }
            set
            {
                _successText = value;
                RaisePropertyChanged("SuccessText");
            }
        }

        #endregion

        ICommand _registerCommand;
        public ICommand RegisterCommand
        {
            get
            {
                if (_registerCommand == null)
                    _registerCommand = new RelayCommand(
                        ActivateLicense);

                return _registerCommand;
            }
        }

        private void ActivateLicense()
        {
            // A background thread keeps the UI responsive during activation and does not keep the
            // process alive on exit.
            Thread thread = new Thread(new ThreadStart(SendActivationData));
            thread.IsBackground = true;
            thread.Start();
        }

        private void SendActivationData()
        {
            try
            {
                IsBusy = true;

                // IsBusy is already true during this pause, so the busy state shows for at least a
                // second.
                System.Threading.Thread.Sleep(1000);

                string message = "";
                // message starts empty and receives whatever ActivateLicense writes through the
                // ref parameter; the same variable feeds whichever text is shown.
                bool success = SettingsUtil.ActivateLicense(LicenseText, ref message);

                if (success)
                {
                    // Clearing the opposite text means only one of success or error is shown after
                    // a retry.
                    ErrorText = null;
                    SuccessText = message;

                    SettingsUtil.Current.LicenseCode = LicenseText;
                    SettingsUtil.SaveSettingsToFile();
                }
                else
                {
                    SuccessText = null;
                    ErrorText = message;
                }
            }
            finally
            {
                // Reset in finally so the busy state ends even when activation throws.
                IsBusy = false;
            }
        }

        #region IsBusy (Notify)

        private bool _isBusy;

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        #endregion

        public bool HasLicenseText
        {
            get
            {
                return !String.IsNullOrEmpty(this.LicenseText);
            }
        }
    }
}
