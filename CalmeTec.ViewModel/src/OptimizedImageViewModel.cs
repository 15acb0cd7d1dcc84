/*
 * Presents one image in the optimization list and tracks its processing state. StartOptimization
 * runs an ImageOptimizer on the wrapped OptimizedImage and sets Status to Finished or Error. The
 * Status setter calls StatusChanged, which on Finished refreshes the output file and computes
 * saved percentage, saved bytes and output size. It then raises change notifications for the
 * derived flags. Commands send log and diff messages through the messenger, copy the output over
 * the original, or remove the item through the shared main window view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using System.IO;
using CalmeTec.Core;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Input;

namespace CalmeTec.ViewModel
{
    public class OptimizedImageViewModel : BaseViewModel
    {
        /// <summary>
        /// Wrapped image; it must not be null, since nearly every member dereferences it.
        /// </summary>
        private OptimizedImage _imgToOptimize;

        public OptimizedImageViewModel(OptimizedImage img)
        {
            this._imgToOptimize = img;
            // Starts as true, so overwriting is offered once the image has finished and saved
            // bytes; Overwrite, OverwriteOriginal and CopyTo set it back to false.
            this.CanBeOverwritten = true;
        }

        private void StatusChanged()
        {
            if (this.Status == ProcessingStatus.Finished)
            {
                // FileInfo caches Exists and Length, so this reloads them for the file the
                // optimizer just wrote.
                _imgToOptimize.Optimized.Refresh();

                if (_imgToOptimize.Original == null || _imgToOptimize.Original.Length == 0 || _imgToOptimize.Optimized == null || !_imgToOptimize.Optimized.Exists || Status != ProcessingStatus.Finished)
                {
                    this.SavedPercentage = 0;
                }
                else
                {
                    // Integer arithmetic truncates: an original of 200 bytes and an output of 150
                    // give 100 - 15000/200 = 25, while an output of 250 gives -25 because this
                    // value is not clamped.
                    this.SavedPercentage = (int)(100 - ((_imgToOptimize.Optimized.Length * 100) / _imgToOptimize.Original.Length));
                }

                if (_imgToOptimize.Optimized == null || !_imgToOptimize.Optimized.Exists || Status != ProcessingStatus.Finished)
                {
                    this.SavedBytes = null;
                }
                else
                {
                    // Clamped at zero, so a larger output reports 0 saved bytes instead of a
                    // negative count.
                    this.SavedBytes = Math.Max(0, _imgToOptimize.Original.Length - _imgToOptimize.Optimized.Length);
                }

                if (_imgToOptimize.Optimized == null || !_imgToOptimize.Optimized.Exists)
                    OptimizedLength = 0;
                else
                    OptimizedLength = _imgToOptimize.Optimized.Length;

                RaisePropertyChanged("ProcessedWith");
                RaisePropertyChanged("OptimizedLength");
            }

            // These properties are computed from Status, so each status change raises them all,
            // whether or not the image has finished.
            RaisePropertyChanged("Status");
            RaisePropertyChanged("IsNotStarted");
            RaisePropertyChanged("IsInProgress");
            RaisePropertyChanged("IsFinished");
            RaisePropertyChanged("IsSuccess");
            RaisePropertyChanged("IsError");
            RaisePropertyChanged("IsOverwritten");
            RaisePropertyChanged("IsOverwriteVisible");
            RaisePropertyChanged("CanSeeDifferences");
            RaisePropertyChanged("CanBeOverwritten");
        }

        #region SavedPercentage (Notify)

        private int? _savedPercentage;

        public int? SavedPercentage
        {
            get
            {
                // Null until the image has finished, so a value from an earlier run is not shown
                // while Status is anything else.
                if (this.Status == ProcessingStatus.Finished)
                    return _savedPercentage;
                else
                    return null;
            }
            set
            {
                _savedPercentage = value;
                RaisePropertyChanged("SavedPercentage");
            }
        }

        #endregion

        #region SavedBytes (Notify)

        private long? _savedBytes;

        public long? SavedBytes
        {
            get
            {
                if (this.Status == ProcessingStatus.Finished)
                    return _savedBytes;
                else
                    return null;
            }
            set
            {
                _savedBytes = value;
                RaisePropertyChanged("SavedBytes");
            }
        }

        public string OriginalFileName
        {
            get
            {
                return _imgToOptimize.Original.Name;
            }
        }

        public string OriginalDirectory
        {
            get
            {
                // Prefers ImageUrl when it is set, otherwise the original file's folder.
                return _imgToOptimize.ImageUrl != null ? _imgToOptimize.ImageUrl : _imgToOptimize.Original.Directory.FullName;
            }
        }

        #endregion

        public string ProcessedWith
        {
            get
            {
                return _imgToOptimize.ProcessedWith;
            }
        }

        #region OriginalLength (Notify)

        public long OriginalLength
        {
            get
            {
                return _imgToOptimize.Original.Length;
            }
        }

        #endregion

        #region OptimizedLength (Notify)

        private long? _optimizedLength;

        /// <summary>
        /// Falls back to the original size until StatusChanged stores a value, so an unprocessed
        /// image shows no change.
        /// </summary>
        public long OptimizedLength
        {
            get
            {
                if (!_optimizedLength.HasValue)
                    return OriginalLength;
                else
                    return _optimizedLength.Value;
            }
            set
            {
                _optimizedLength = value;
                RaisePropertyChanged("OptimizedLength");
            }
        }

        #endregion

        #region Status (Notify)

        private ProcessingStatus _status;

        public ProcessingStatus Status
        {
            get
            {
                return _status;
            }
            // No equality check: setting the same status again reruns StatusChanged and its
            // calculations.
            set
            {
                _status = value;
                StatusChanged();
            }
        }

        #endregion

        public bool IsOverwriteVisible
        {
            get
            {
                // Only offered for successful images when the main window has no web download
                // folder, so downloaded images are not overwritten in place.
                return IsSuccess && ViewModelInstances.GetMainPageInstance().FolderWithWebImages == null;
            }
        }

        #region CanBeOverwritten (Notify)

        private bool _canBeOverwritten;

        public bool CanBeOverwritten
        {
            get
            {
                // All conditions must hold; SavedBytes is null before Finished and 0 when nothing
                // was saved, and both fail the > 0 test.
                return _canBeOverwritten && this.Status == ProcessingStatus.Finished && _imgToOptimize.Optimized.Exists && _imgToOptimize.Original.Exists && SavedBytes > 0;
            }
            set
            {
                this._canBeOverwritten = value;
                RaisePropertyChanged("CanBeOverwritten");
            }
        }

        #endregion

        #region CanSeeDifferences (Notify)

        public bool CanSeeDifferences
        {
            get
            {
                // == on FileInfo compares object references, so this only excludes the case where
                // both properties hold the same FileInfo instance.
                return IsFinished && _imgToOptimize.Optimized.Exists && !(_imgToOptimize.Optimized == _imgToOptimize.Original);
            }
        }

        #endregion

        void Diff()
        {
            // Receivers of DiffViewMessage get both full paths; this view model does not open a
            // window itself.
            Messenger.Default.Send<DiffViewMessage>(new DiffViewMessage(_imgToOptimize.Original.FullName, _imgToOptimize.Optimized.FullName));
        }

        #region IsNotStarted

        public bool IsNotStarted
        {
            get
            {
                return this.Status == ProcessingStatus.NotStarted;
            }
        }

        #endregion

        #region IsInProgress

        public bool IsInProgress
        {
            get
            {
                return this.Status == ProcessingStatus.InProgress;
            }
        }

        #endregion

        #region IsFinished

        /// <summary>
        /// Counts Error as finished, unlike IsSuccess, so it means processing has ended either way.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                return this.Status == ProcessingStatus.Finished || this.Status == ProcessingStatus.Error;
            }
        }

        #endregion

        public bool IsSuccess
        {
            get
            {
                return this.Status == ProcessingStatus.Finished;
            }
        }

        public bool IsError
        {
            get
            {
                return this.Status == ProcessingStatus.Error;
            }
        }

        #region ErrorMessage (Notify)

        public string ErrorMessage
        {
            get;
            set;
        }

        #endregion

        ICommand _logCommand;
        public ICommand LogCommand
        {
            get
            {
                if (_logCommand == null)
                    _logCommand = new RelayCommand(
                        ShowLog);

                return _logCommand;
            }
        }

        ICommand _overwriteCommand;
        public ICommand OverwriteCommand
        {
            get
            {
                if (_overwriteCommand == null)
                    _overwriteCommand = new RelayCommand(
                        Overwrite);

                return _overwriteCommand;
            }
        }

        ICommand _diffCommand;
        public ICommand DiffCommand
        {
            get
            {
                if (_diffCommand == null)
                    _diffCommand = new RelayCommand(
                        Diff);

                return _diffCommand;
            }
        }

        ICommand _removeCommand;
        public ICommand RemoveCommand
        {
            get
            {
                if (_removeCommand == null)
                    _removeCommand = new RelayCommand(
                        Remove);

                return _removeCommand;
            }
        }

        private void Remove()
        {
            // The main window view model owns the list, so removal is delegated to it.
            ViewModelInstances.GetMainPageInstance().RemoveFromList(this);
        }

        /// <summary>
        /// Copies without checking that the files exist or differ, unlike OverwriteOriginal.
        /// </summary>
        private void Overwrite()
        {
            _imgToOptimize.Optimized.CopyTo(_imgToOptimize.Original.FullName, true);
            this.CanBeOverwritten = false;
        }

        private void ShowLog()
        {
            Messenger.Default.Send<LogViewMessage>(new LogViewMessage(_imgToOptimize.Log));
        }

        public void OverwriteOriginal()
        {
            // Copies only when both files exist and are different FileInfo objects, then refreshes
            // both so sizes and existence are current; the flag is cleared either way.
            if (_imgToOptimize.Optimized.Exists && _imgToOptimize.Original.Exists && _imgToOptimize.Original != _imgToOptimize.Optimized)
            {
                _imgToOptimize.Optimized.CopyTo(_imgToOptimize.Original.FullName, true);
                _imgToOptimize.Optimized.Refresh();
                _imgToOptimize.Original.Refresh();
            }

            this.CanBeOverwritten = false;
        }

        /// <summary>
        /// Mirrors the original's folder structure under destFolder by replacing basePath in its
        /// directory. With basePath C:\in and destFolder D:\out, a file in C:\in\a goes to D:\out\a
        /// under its original name, overwriting any existing file there.
        /// </summary>
        internal void CopyTo(string destFolder, string basePath)
        {
            var destDir = new DirectoryInfo(_imgToOptimize.Original.DirectoryName.Replace(basePath, destFolder));
            if (!destDir.Exists)
                ImageOptimizer.CreateDirectoryRecursive(destDir);

            _imgToOptimize.Optimized.CopyTo(Path.Combine(destDir.FullName, _imgToOptimize.Original.Name), true);
            _imgToOptimize.Optimized.Refresh();
            _imgToOptimize.Original.Refresh();

            this.CanBeOverwritten = false;
        }

        internal void StartOptimization(ImageOptimizer optimizer)
        {
            try
            {
                optimizer.OptimizeImage(this._imgToOptimize);
                this.Status = ProcessingStatus.Finished;
            }
            catch (Exception ex)
            {
                // Errors are kept in the image's log, where ShowLog can display them, and are
                // reported through Status instead of being rethrown.
                _imgToOptimize.Log = "Error: " + ex.ToString() + "\n" + ex.StackTrace;
                this.Status = ProcessingStatus.Error;
            }
        }

        public CalmeTec.Core.OptimizedImage OptimizedImage
        {
            get
            {
                return _imgToOptimize;
            }
        }

    }
}
