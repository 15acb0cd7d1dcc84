/*
 * Lets the user edit a working copy of the application settings. Each property reads and writes
 * the copy in _sett and raises its own change notice, so the live settings stay untouched until
 * SaveCurrentSettings makes the copy current and writes it to file. Two commands ask for Yes/No
 * first. One deletes the history file and tells the main page view model to re-read its history
 * lists. The other rebuilds the settings from defaults, keeps the license code and reloads every
 * bound field.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using CalmeTec.Core;
using System.Windows.Forms;
using System.IO;

namespace CalmeTec.ViewModel
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts as a clone of the current settings and is replaced by a fresh clone on revert;
        /// after saving it is the same object as SettingsUtil.Current.
        /// </summary>
        private Settings _sett;
        private ICommand _clearHistoryCommand;
        private ICommand _revertSettingsCommand;

        /// <summary>
        /// Edits go to a clone, so nothing changes until SaveCurrentSettings. Closing without
        /// saving discards them.
        /// </summary>
        public SettingsViewModel()
        {
            _sett = SettingsUtil.Current.Clone();
        }

        /// <summary>
        /// The main window reads this flag from SettingsUtil.Current, so it affects auto-start only
        /// once saved. The start button's visibility updates only when the main view model's
        /// SettingsChanged is called.
        /// </summary>
        public bool StartOptimizationImmediately
        {
            get
            {
                return _sett.StartOptimizationImmediately;
            }
            set
            {
                _sett.StartOptimizationImmediately = value;
                RaisePropertyChanged("StartOptimizationImmediately");
            }
        }

        /// <summary>
        /// The bound name differs from the underlying GlobalFolderIgnore field, so bindings must
        /// use GlobalIgnoreFolders.
        /// </summary>
        public string GlobalIgnoreFolders
        {
            get
            {
                return _sett.GlobalFolderIgnore;
            }
            set
            {
                _sett.GlobalFolderIgnore = value;
                RaisePropertyChanged("GlobalIgnoreFolders");
            }
        }

        public string GlobalIgnoreImage
        {
            get
            {
                return _sett.GlobalIgnoreImage;
            }
            set
            {
                _sett.GlobalIgnoreImage = value;
                RaisePropertyChanged("GlobalIgnoreImage");
            }
        }

        /// <summary>
        /// Each tool's enable flag and parameter string are stored exactly as entered, with no
        /// validation in this view model.
        /// </summary>
        public bool DeflOptEnable
        {
            get
            {
                return _sett.DeflOptEnable;
            }
            set
            {
                _sett.DeflOptEnable = value;
                RaisePropertyChanged("DeflOptEnable");
            }
        }

        public string DeflOptParameters
        {
            get
            {
                return _sett.DeflOptParameters;
            }
            set
            {
                _sett.DeflOptParameters = value;
                RaisePropertyChanged("DeflOptParameters");
            }
        }

        /// <summary>
        /// The per-format toggles are kept apart from the tool flags, and each is written only to
        /// the copy until saved.
        /// </summary>
        public bool EnableGif
        {
            get
            {
                return _sett.EnableGif;
            }
            set
            {
                _sett.EnableGif = value;
                RaisePropertyChanged("EnableGif");
            }
        }

        public bool EnableJpg
        {
            get
            {
                return _sett.EnableJpg;
            }
            set
            {
                _sett.EnableJpg = value;
                RaisePropertyChanged("EnableJpg");
            }
        }

        public bool EnablePng
        {
            get
            {
                return _sett.EnablePng;
            }
            set
            {
                _sett.EnablePng = value;
                RaisePropertyChanged("EnablePng");
            }
        }

        public string GifsicleParameters
        {
            get
            {
                return _sett.GifsicleParameters;
            }
            set
            {
                _sett.GifsicleParameters = value;
                RaisePropertyChanged("GifsicleParameters");
            }
        }

        public bool JpegTranEnable
        {
            get
            {
                return _sett.JpegTranEnable;
            }
            set
            {
                _sett.JpegTranEnable = value;
                RaisePropertyChanged("JpegTranEnable");
            }
        }

        public string JpegTranParameters
        {
            get
            {
                return _sett.JpegTranParameters;
            }
            set
            {
                _sett.JpegTranParameters = value;
                RaisePropertyChanged("JpegTranParameters");
            }
        }

        public bool OptiPngEnable
        {
            get
            {
                return _sett.OptiPngEnable;
            }
            set
            {
                _sett.OptiPngEnable = value;
                RaisePropertyChanged("OptiPngEnable");
            }
        }

        public string OptiPngParameters
        {
            get
            {
                return _sett.OptiPngParameters;
            }
            set
            {
                _sett.OptiPngParameters = value;
                RaisePropertyChanged("OptiPngParameters");
            }
        }

        /// <summary>
        /// The clone becomes the live settings object, so later edits on this view model change the
        /// current settings directly.
        /// </summary>
        public void SaveCurrentSettings()
        {
            SettingsUtil.Current = _sett;
            // Current is assigned before the write, because SaveSettingsToFile is given no
            // settings object.
            SettingsUtil.SaveSettingsToFile();
        }

        #region Commands

        public ICommand ClearHistoryCommand
        {
            get
            {
                if (_clearHistoryCommand == null)
                {
                    // The command is created once and reused on every read.
                    _clearHistoryCommand = new RelayCommand(ClearHistory);
                }
                return _clearHistoryCommand;
            }
        }

        private void ClearHistory()
        {
            // Any answer other than Yes leaves the history untouched.
            var answer = MessageBox.Show("Are your sure you want to clear the history?", "Clear history?", MessageBoxButtons.YesNo);
            if (answer == DialogResult.Yes)
            {
                // File.Delete does not throw when the file is already missing. RefreshHistory then
                // raises the list properties, whose getters read the history data again.
                File.Delete(SettingsUtil.HISTORY_FILENAME);
                ViewModelInstances.GetMainPageInstance().RefreshHistory();
            }
        }

        public ICommand RevertSettingsCommand
        {
            get
            {
                if (_revertSettingsCommand == null)
                {
                    _revertSettingsCommand = new RelayCommand(RevertSettings);
                }
                return _revertSettingsCommand;
            }
        }

        #endregion Commands

        /// <summary>
        /// Deleting the file and reading it again gives the default settings. The license code is
        /// carried over so reverting does not unregister the app.
        /// </summary>
        private void RevertSettings()
        {
            var answer = MessageBox.Show("Are your sure you want to revert the settings to default?", "Revert settings?", MessageBoxButtons.YesNo);
            if (answer == DialogResult.Yes)
            {
                File.Delete(SettingsUtil.SETTINGS_FILENAME);
                // The license code is read before Current is replaced, because the re-read
                // settings no longer hold it.
                var license = SettingsUtil.Current.LicenseCode;
                SettingsUtil.Current = SettingsUtil.ReadSettingsFromFile();
                SettingsUtil.Current.LicenseCode = license;
                // The reverted settings are written at once, so they persist even if the options
                // are then closed without saving.
                SettingsUtil.SaveSettingsToFile();
                // The open options show and later save the reverted values.
                _sett = SettingsUtil.Current.Clone();
                // An empty property name signals that every property changed, so each bound field
                // reloads from the new clone.
                RaisePropertyChanged(string.Empty);
            }
        }
    }
}
