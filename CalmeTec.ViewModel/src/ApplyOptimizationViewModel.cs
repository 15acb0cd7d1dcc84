/*
 * Holds the choices for applying optimization results: overwrite the original images, or copy the
 * results to a chosen folder, and the minimum percent gain an image needs. Each setter raises its
 * own change notice, and those that feed CanApply also raise CanApply, so the apply button follows
 * the inputs. SelectLocationCommand fills the destination path from a folder browser. Apply hands
 * the choices to the main page view model's ApplyOptimization. CanOverride reads that view model's
 * FolderWithWebImages, which is set for web addresses and reset to null for local runs.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using System.Windows.Forms;

namespace CalmeTec.ViewModel
{
    public class ApplyOptimizationViewModel : BaseViewModel
    {
        /// <summary>
        /// The two flags are stored independently and both can be true; CanApply then succeeds on
        /// ReplaceExistingImages alone, while Apply copies because it checks CopyToFolder.
        /// </summary>
        private bool _replaceExistingImages;
        /// <summary>
        /// Percent threshold compared with each image's SavedPercentage using &gt;=; with 5, an
        /// image that saved 4.9% is left untouched.
        /// </summary>
        private int _minImprovement;
        private bool _copyToFolder;
        private string _pathToCopyShort;
        private ICommand _selectLocationCommand;

        /// <summary>
        /// Web images cannot be overwritten, so in that case copying to a folder is preselected.
        /// The default threshold is a 5% gain.
        /// </summary>
        public ApplyOptimizationViewModel()
        {
            // CanOverride is read only once, when the dialog is built, so the preselection does
            // not follow later runs.
            if (CanOverride)
            {
                ReplaceExistingImages = true;
            }
            else
            {
                CopyToFolder = true;
            }
            MinImprovement = 5;
        }

        public bool ReplaceExistingImages
        {
            get
            {
                return _replaceExistingImages;
            }
            set
            {
                _replaceExistingImages = value;
                RaisePropertyChanged("ReplaceExistingImages");
                RaisePropertyChanged("CanApply");
            }
        }

        public int MinImprovement
        {
            get
            {
                return _minImprovement;
            }
            set
            {
                _minImprovement = value;
                RaisePropertyChanged("MinImprovement");
            }
        }

        public bool CopyToFolder
        {
            get
            {
                return _copyToFolder;
            }
            set
            {
                _copyToFolder = value;
                RaisePropertyChanged("CopyToFolder");
                RaisePropertyChanged("CanApply");
            }
        }

        public bool CanOverride
        {
            get
            {
                // Before any run the auto-property is still null, so overwriting is offered then.
                return ViewModelInstances.GetMainPageInstance().FolderWithWebImages == null;
            }
        }

        /// <summary>
        /// Copying also needs a chosen folder. Overwriting needs nothing more.
        /// </summary>
        public bool CanApply
        {
            get
            {
                // For example, CopyToFolder true with PathToCopyShort null or "" gives false until
                // a folder is picked.
                return ReplaceExistingImages || (CopyToFolder && !String.IsNullOrEmpty(PathToCopyShort));
            }
        }

        public string PathToCopyShort
        {
            get
            {
                return _pathToCopyShort;
            }
            set
            {
                _pathToCopyShort = value;
                RaisePropertyChanged("PathToCopyShort");
                RaisePropertyChanged("CanApply");
            }
        }

        public ICommand SelectLocationCommand
        {
            get
            {
                // The command is created on first use and reused, so every binding gets the same
                // instance.
                if (_selectLocationCommand == null)
                {
                    _selectLocationCommand = new RelayCommand(SelectFolder);
                }
                return _selectLocationCommand;
            }
        }

        private void SelectFolder()
        {
            var fd = new FolderBrowserDialog();
            // Cancelling the dialog keeps the previously chosen path.
            if (fd.ShowDialog() == DialogResult.OK)
            {
                PathToCopyShort = fd.SelectedPath;
            }
        }

        /// <summary>
        /// Passes the folder only when copying is chosen, so ApplyOptimization overwrites the
        /// originals otherwise, even if a folder was chosen earlier.
        /// </summary>
        public void Apply()
        {
            // MinImprovement is passed without a range check, so 0 applies every image whose
            // SavedPercentage is non-negative.
            ViewModelInstances.GetMainPageInstance().ApplyOptimization(CopyToFolder ? PathToCopyShort : null, this.MinImprovement);
        }
    }
}
