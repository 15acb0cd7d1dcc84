/*
 * Drives the main window: choosing a path, directly or from history, fills a list of image view
 * models, and starting a run copies that list and hands it to two background threads. One thread
 * gives images to four BackgroundWorkers that share one ImageOptimizer for the run, and the other
 * raises progress notifications once a second. Each image's ProcessingStatus is the state both
 * threads poll, and a run ends when no image in the copy is NotStarted or InProgress. After a run,
 * ApplyOptimization overwrites originals or copies results to a folder, keeping only images that
 * saved at least a given percentage. The constructor also starts a background license check and a
 * thread that clears old temp folders.
 */
using GalaSoft.MvvmLight.Command;
using CalmeTec.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CalmeTec.ViewModel
{
    public class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Runs the license check once, started from the constructor.
        /// </summary>
        private BackgroundWorker _checkLicenseWorker;
        private string _selHistoryPath;
        private string _selPath;
        private bool _readyToOptimize;
        private bool _isFinished;
        private bool _isInProgress;
        private bool _isIdle;
        private bool _hasStatus;
        /// <summary>
        /// Timer for the latest run; it stays null until the first run starts, and TimeToComplete
        /// shows an empty string until then.
        /// </summary>
        private Stopwatch _watch;
        /// <summary>
        /// Images found for the selected path, cleared and refilled on each new selection; backs
        /// ImagesToProcess and every statistic below.
        /// </summary>
        private ObservableCollection<OptimizedImageViewModel> _imageToProcess = new ObservableCollection<OptimizedImageViewModel>();

        public MainWindowViewModel()
        {
            // The view starts idle; later IsInProgress keeps the idle field as its inverse.
            IsIdle = true;
            _checkLicenseWorker = new BackgroundWorker();
            _checkLicenseWorker.DoWork += _checkLicenseWorker_DoWork;
            _checkLicenseWorker.RunWorkerCompleted += _checkLicenseWorker_RunWorkerCompleted;
            // The check runs off the calling thread; the completion handler clears the stored
            // license if a message comes back.
            _checkLicenseWorker.RunWorkerAsync();

            // Cleanup runs on its own thread, so the constructor returns without waiting on the
            // file system.
            new Thread(CleanTempFiles).Start();
        }

        /// <summary>
        /// Deletes every "CalmeTec_*" folder under the user temp path. A folder that cannot be
        /// deleted, for example because it is in use, is skipped silently so the others are still
        /// tried.
        /// </summary>
        private void CleanTempFiles()
        {
            foreach (var tempPath in Directory.GetDirectories(Path.GetTempPath(), "CalmeTec_*"))
            {
                try
                {
                    Directory.Delete(tempPath, true);
                }
                catch
                {
                }
            }
        }

        public bool IsStartOptimizationVisible
        {
            get
            {
                // The start button is shown only when selecting a path does not already start a
                // run.
                return !SettingsUtil.Current.StartOptimizationImmediately;
            }
        }

        #region History

        public List<string> RecentHistoryFileList
        {
            get
            {
                // Keeps history entries without the "http" prefix that name an existing file; a
                // folder path fails FileInfo.Exists, so it appears only in the folder list. Each
                // read goes back to SettingsUtil.ReadHistoryData.
                return SettingsUtil.ReadHistoryData().Where(f => !f.StartsWith("http") && new FileInfo(f).Exists).ToList();
            }
        }

        public List<string> RecentHistoryFolderList
        {
            get
            {
                return SettingsUtil.ReadHistoryData().Where(f => !f.StartsWith("http") && new DirectoryInfo(f).Exists).ToList();
            }
        }

        public List<string> RecentWebPageList
        {
            get
            {
                // Web addresses are told apart only by the "http" prefix, which also matches
                // "https".
                return SettingsUtil.ReadHistoryData().Where(f => f.StartsWith("http")).ToList();
            }
        }

        public bool HasHistoryFileList
        {
            get
            {
                // Each Has* property reads the history again through its list property.
                return RecentHistoryFileList.Count > 0;
            }
        }

        public bool HasHistoryFolderList
        {
            get
            {
                return RecentHistoryFolderList.Count > 0;
            }
        }

        public bool HasWebAddressList
        {
            get
            {
                return RecentWebPageList.Count > 0;
            }
        }

        public string SelectedHistoryPath
        {
            get
            {
                return _selHistoryPath;
            }
            set
            {
                // Also sets SelectedPath, which raises its own notifications and, for a local
                // path, rescans the image list.
                _selHistoryPath = SelectedPath = value;
                RaisePropertyChanged("SelectedHistoryPath");
            }
        }

        #endregion History

        public string SelectedPath
        {
            get
            {
                return _selPath;
            }
            set
            {
                _selPath = value;
                RaisePropertyChanged("SelectedPath");
                // Title includes the path, so it is refreshed with it.
                RaisePropertyChanged("Title");
                // Web addresses are not scanned here, and null comes from RemoveFromList when the
                // last image is removed.
                if (value != null && !value.StartsWith("http"))
                {
                    ProcessFile(value);
                }
            }
        }

        public bool ReadyToOptimize
        {
            get
            {
                return _readyToOptimize;
            }
            set
            {
                _readyToOptimize = value;
                RaisePropertyChanged("ReadyToOptimize");
            }
        }

        public bool IsFinished
        {
            get
            {
                return _isFinished;
            }
            set
            {
                _isFinished = value;
                RaisePropertyChanged("IsFinished");
                // IsFinishedOrInProgress is derived from this flag, so it is notified too.
                RaisePropertyChanged("IsFinishedOrInProgress");
            }
        }

        public bool IsFinishedOrInProgress
        {
            get
            {
                return IsFinished || IsInProgress;
            }
        }

        public bool IsInProgress
        {
            get
            {
                return _isInProgress;
            }
            set
            {
                _isInProgress = value;
                // Writes the backing field instead of IsIdle, so the idle notification is raised
                // once below.
                _isIdle = !value;
                RaisePropertyChanged("IsInProgress");
                RaisePropertyChanged("IsFinishedOrInProgress");
                RaisePropertyChanged("IsIdle");
            }
        }

        public bool IsIdle
        {
            get
            {
                return _isIdle;
            }
            set
            {
                _isIdle = value;
                RaisePropertyChanged("IsIdle");
            }
        }

        public bool HasStatus
        {
            get
            {
                return _hasStatus;
            }
            set
            {
                _hasStatus = value;
                RaisePropertyChanged("HasStatus");
            }
        }

        public ObservableCollection<OptimizedImageViewModel> ImagesToProcess
        {
            get
            {
                return _imageToProcess;
            }
            set
            {
                _imageToProcess = value;
                RaisePropertyChanged("ImagesToProcess");
            }
        }

        public string Title
        {
            get
            {
                if (String.IsNullOrEmpty(SelectedPath))
                {
                    return "CalmeTec v 1.1";
                }
                return "CalmeTec v 1.1 | " + SelectedPath;
            }
        }

        public bool Recursive
        {
            get;
            set;
        }

        private void ProcessFile(string path)
        {
            // Images from the previous selection are dropped before the new path is scanned; the
            // view is then marked ready, and a run may start at once.
            _imageToProcess.Clear();
            StartFind(path);
            SetReadyToOptimize();
        }

        public void SetReadyToOptimize()
        {
            RaisePropertyChanged("IsPathSelected");
            ReadyToOptimize = true;
            // With the immediate-start setting, selecting a path goes straight into a run.
            if (SettingsUtil.Current.StartOptimizationImmediately)
            {
                StartOptimization();
            }
        }

        public void StartOptimization()
        {
            // The path goes into history through the shared main page instance before the run, and
            // RefreshHistory then updates the history lists.
            SettingsUtil.SaveHistoryData(ViewModelInstances.GetMainPageInstance().SelectedPath);
            RefreshHistory();

            OptimizationStarted();
            // The run works on the images listed now; the list may change on this thread meanwhile.
            var images = _imageToProcess.ToList();
            // Both threads are background threads, so they do not keep the process alive on exit;
            // both read the same copied list.
            Thread refreshUIThread = new Thread(() => RefreshUI(images)) { IsBackground = true };
            refreshUIThread.Start();
            Thread processImgsThread = new Thread(() => ProcessImages(images)) { IsBackground = true };
            processImgsThread.Start();
        }

        private void OptimizationStarted()
        {
        }

        private void EndOptimization()
        {
        }

        private void StartFind(string path)
        {
            // Recursive is set to true on every search, whatever value it held before.
            Recursive = true;
            // A folder adds every image found under it, a file adds just that file, and a path
            // that is neither leaves the list empty.
            if (Directory.Exists(path))
            {
                var images = PathUtils.FindImagesRecursive(path, Recursive);
                foreach (var i in images)
                {
                    _imageToProcess.Add(new OptimizedImageViewModel(i));
                }
            }
            else if (File.Exists(path))
            {
                _imageToProcess.Add(new OptimizedImageViewModel(new OptimizedImage(path)));
            }
        }

        private void RefreshUI(List<OptimizedImageViewModel> images)
        {
            // Polls once a second while any image in the copy is waiting or running; an image in
            // Error counts as done. The notifications after the loop publish the final values.
            while (images.Count(img => img.Status == ProcessingStatus.NotStarted || img.Status == ProcessingStatus.InProgress) > 0)
            {
                RaisePropertyChanged("ProgressStatus");
                RaisePropertyChanged("SavedStats");
                RaisePropertyChanged("TimeToComplete");
                Thread.Sleep(1000);
            }
            RaisePropertyChanged("TimeToComplete");
            RaisePropertyChanged("ProgressStatus");
            RaisePropertyChanged("SavedStats");
        }

        /// <summary>
        /// Folder holding images for a web address; it is set outside this class and cleared when a
        /// local path is run.
        /// </summary>
        public DirectoryInfo FolderWithWebImages
        {
            get;
            set;
        }

        private void ProcessImages(List<OptimizedImageViewModel> images)
        {
            HasStatus = true;
            try
            {
                IsInProgress = true;
                IsFinished = false;
                ReadyToOptimize = false;

                DirectoryInfo di = null;

                // Picks the base folder for the optimizer: FolderWithWebImages for a web address,
                // the folder itself for a folder, or the parent folder for a file.
                if (SelectedPath.StartsWith("http"))
                {
                    di = FolderWithWebImages;
                }
                else if (Directory.Exists(SelectedPath))
                {
                    FolderWithWebImages = null;
                    di = new DirectoryInfo(SelectedPath);
                }
                else
                {
                    FolderWithWebImages = null;
                    di = new FileInfo(SelectedPath).Directory;
                }

                // Each run's workers keep its own optimizer, whatever run starts later.
                var optimizer = new ImageOptimizer(di);

                // A new stopwatch per run, so TimeToComplete shows elapsed time while it runs and
                // the final time once stopped.
                _watch = new Stopwatch();
                _watch.Start();

                // Process all images on separate threads
                List<BackgroundWorker> workers = new List<BackgroundWorker>();
                // Four workers means at most four images are processed at once.
                for (int i = 0; i < 4; i++)
                {
                    var worker = new BackgroundWorker();
                    worker.DoWork += (sender, e) => ProcessImage(optimizer, e);
                    workers.Add(worker);
                }

                // Process all images on separate threads
                while (images.Count(i => i.Status == ProcessingStatus.NotStarted) > 0)
                {
                    foreach (var worker in workers)
                    {
                        if (!worker.IsBusy)
                        {
                            var image = images.FirstOrDefault(img => img.Status == ProcessingStatus.NotStarted);
                            if (image != null)
                            {
                                lock (image)
                                {
                                    image.Status = ProcessingStatus.InProgress;
                                    worker.RunWorkerAsync(image);
                                }
                            }
                        }
                    }

                    Thread.Sleep(500);
                }

                // Once every image has been handed out, waits until none in the copy is still
                // InProgress, then stops the clock.
                while (images.Count(i => i.Status == ProcessingStatus.InProgress) > 0)
                {
                    Thread.Sleep(500);
                }

                _watch.Stop();
                RaisePropertyChanged("TimeToComplete");

                ReadyToOptimize = false;

                EndOptimization();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The state flags are reset even when the run throws.
                IsInProgress = false;
                IsFinished = true;
            }
        }

        private void ProcessImage(ImageOptimizer optimizer, DoWorkEventArgs e)
        {
            (e.Argument as OptimizedImageViewModel).StartOptimization(optimizer);
            e.Result = e.Argument;
        }

        public string TimeToComplete
        {
            get
            {
                if (_watch == null) return "";
                if (_watch.IsRunning)
                {
                    return "Elapsed: " + GetCurrentTime(_watch.Elapsed);
                }
                else
                {
                    return "Finished in: " + GetCurrentTime(_watch.Elapsed);
                }
            }
        }

        private string GetCurrentTime(TimeSpan ts)
        {
            // Shows the largest non-zero unit: 1 h 5 min 3 s gives "01 h, 05 min, 03 sec", 75 s
            // gives "1 min, 15 sec", and 42 s gives "42 sec". Whole days are dropped because
            // ts.Hours only covers 0 to 23.
            if (ts.Hours > 0)
            {
                return String.Format("{0:D2} h, {1:D2} min, {2:D2} sec", ts.Hours, ts.Minutes, ts.Seconds);
            }
            else if (ts.Minutes > 0)
            {
                return String.Format("{0} min, {1:D2} sec", ts.Minutes, ts.Seconds);
            }
            return String.Format("{0} sec", ts.Seconds);
        }

        public string ConvertBytes(long length)
        {
            if (length == 0)
                return "0";

            // The limits are strict: 1024 bytes gives "1024 B", 1536 gives "1.5 KB", and exactly
            // 1048576 gives "1024 KB".
            if (length > 1048576) // 1 MB
            {
                return Decimal.Round(Convert.ToDecimal(length) / 1048576, 2) + " MB";
            }
            if (length > 1024)
            {
                return Decimal.Round(Convert.ToDecimal(length) / 1024, 2) + " KB";
            }
            return length + " B";
        }

        public string SavedStats
        {
            get
            {
                // The placeholders are out of order: saved bytes, then percentage, then image
                // count, then total bytes. The count covers every listed image, while the byte
                // figures cover only finished ones.
                return String.Format("Saved {0} ({2}%) from {1} files({3})",
                    ConvertBytes(OptimizedImageLength),
                    ImagesCount, OptimizedPercentage,
                    ConvertBytes(TotalImageLength));
            }
        }

        public string ProgressStatus
        {
            get
            {
                // Counts the whole current list; an image in Error falls in none of the three
                // counts.
                int notStarted = _imageToProcess.Count(img => img.Status == ProcessingStatus.NotStarted);
                int inProgress = _imageToProcess.Count(img => img.Status == ProcessingStatus.InProgress);
                int finished = _imageToProcess.Count(img => img.Status == ProcessingStatus.Finished);
                return String.Format("Not started: {0}, In progress: {1}; Finished: {2}", notStarted, inProgress, finished);
            }
        }

        public void ApplyOptimization(string destFolder, int minImprovement)
        {
            // With no destination folder, results overwrite the originals in place; otherwise they
            // are copied into destFolder, which is created if missing. In both cases only images
            // that can be overwritten and have a known saved percentage of at least minImprovement
            // are used.
            if (String.IsNullOrEmpty(destFolder))
            {
                foreach (var img in ImagesToProcess)
                {
                    if (img.CanBeOverwritten && img.SavedPercentage != null && img.SavedPercentage >= minImprovement)
                    {
                        img.OverwriteOriginal();
                    }
                }
            }
            else
            {
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                // The base folder given to CopyTo starts as the web image folder and is replaced
                // by the selected folder, or by the selected file's parent, when that exists.
                string originalFolder = "";
                if (FolderWithWebImages != null)
                {
                    originalFolder = FolderWithWebImages.FullName;
                }
                if (Directory.Exists(SelectedPath))
                {
                    originalFolder = SelectedPath;
                }
                else if (File.Exists(SelectedPath))
                {
                    originalFolder = new FileInfo(SelectedPath).Directory.FullName;
                }
                foreach (var img in ImagesToProcess)
                {
                    if (img.CanBeOverwritten && img.SavedPercentage != null && img.SavedPercentage >= minImprovement)
                    {
                        img.CopyTo(destFolder, originalFolder);
                    }
                }
            }
        }

        public void RefreshHistory()
        {
            RaisePropertyChanged("RecentHistoryFileList");
            RaisePropertyChanged("RecentHistoryFolderList");
            RaisePropertyChanged("HasHistoryFileList");
            RaisePropertyChanged("HasHistoryFolderList");
            RaisePropertyChanged("RecentWebPageList");
            RaisePropertyChanged("HasWebAddressList");
        }

        public bool IsDemo
        {
            get
            {
                return !SettingsUtil.Current.HasLicense;
            }
        }

        public void RegisteredLicense()
        {
            RaisePropertyChanged("IsDemo");
        }

        private void _checkLicenseWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string message = "";
            // VerifyLicense writes its outcome into message through the ref parameter; the
            // completion handler treats any non-empty text as a failed check.
            SettingsUtil.VerifyLicense(SettingsUtil.Current.LicenseCode, ref message);
            e.Result = message;
        }

        private void _checkLicenseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var result = e.Result as string;
            // Any non-empty message shows a notice, clears and saves the license code, and
            // refreshes IsDemo.
            if (!String.IsNullOrEmpty(result))
            {
                System.Windows.Forms.MessageBox.Show("Sorry, the license you have is not valid!");
                SettingsUtil.Current.LicenseCode = "";
                SettingsUtil.SaveSettingsToFile();
                RegisteredLicense();
            }
        }

        public int ImagesCount
        {
            get
            {
                return _imageToProcess.Count;
            }
        }

        /// <summary>
        /// Gets the savings, in bytes
        /// </summary>
        public long OptimizedImageLength
        {
            get
            {
                // Only finished images with a positive optimized length count, and a missing
                // SavedBytes adds 0.
                return _imageToProcess.Where(img => img.Status == ProcessingStatus.Finished && img.OptimizedLength > 0).Sum(img => img.SavedBytes ?? 0);
            }
        }

        public long TotalImageLength
        {
            get
            {
                // Uses the same filter as OptimizedImageLength, so the percentage compares the
                // same set of images.
                return _imageToProcess.Where(img => img.Status == ProcessingStatus.Finished && img.OptimizedLength > 0).Sum(img => img.OriginalLength);
            }
        }

        public decimal OptimizedPercentage
        {
            get
            {
                // Returns 0 until an image finishes, which avoids dividing by zero; otherwise, for
                // example, 300 saved bytes of 1200 gives 25.
                if (TotalImageLength == 0)
                {
                    return 0;
                }
                return Decimal.Round(100 * Convert.ToDecimal(this.OptimizedImageLength) / Convert.ToDecimal(TotalImageLength), 2);
            }
        }

        public void SettingsChanged()
        {
            RaisePropertyChanged("IsStartOptimizationVisible");
        }

        internal void RemoveFromList(OptimizedImageViewModel vm)
        {
            // Removes the image only when it is still in the list.
            if (_imageToProcess.Contains(vm))
            {
                _imageToProcess.Remove(vm);
            }
            // Removing the last image clears the selection, where null skips the rescan, and turns
            // off ReadyToOptimize.
            if (_imageToProcess.Count == 0)
            {
                SelectedPath = null;
                RaisePropertyChanged("IsPathSelected");
                ReadyToOptimize = false;
            }
        }
    }
}
