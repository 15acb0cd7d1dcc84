/*
 * Takes a web address, downloads the page's images in the background and hands them to the shared
 * main window view model for optimization. ParseImagesFromAddress validates Address and adds a
 * scheme if needed, clears the main list, then starts a BackgroundWorker. The worker's DoWork
 * calls ParseImages, and its completion handler fills the list, points the main view model at the
 * download folder and raises Close. IsBusy stays true from the command until each exit path resets
 * it.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;
using CalmeTec.Core;
using System.Windows;
using System.IO;
using System.Windows.Input;

namespace CalmeTec.ViewModel
{
    public class EnterPageViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public string Address
        {
            get;
            set;
        }

        /// <summary>
        /// Download folder for this instance: a fresh GUID under the system temp path, so separate
        /// instances do not share a folder.
        /// </summary>
        string _dir;
        
        public EnterPageViewModel()
        {
            _dir = Path.Combine(Path.GetTempPath(), "CalmeTec_" + Guid.NewGuid().ToString());
        }

        ICommand _optimizeImagesCommand;
        public ICommand OptimizeImagesCommand
        {
            get
            {
                if (_optimizeImagesCommand == null)
                    _optimizeImagesCommand = new RelayCommand(
                        ParseImagesFromAddress);

                return _optimizeImagesCommand;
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

        /// <summary>
        /// IsBusy is set before validation, so every early return resets it first.
        /// </summary>
        public void ParseImagesFromAddress()
        {
            IsBusy = true;

            if (string.IsNullOrEmpty(Address))
            {
                IsBusy = false;
                MessageBox.Show("Please enter a URL");
                return;
            }

            if (!Address.StartsWith("http://") && !Address.StartsWith("https://"))
            {
                Address = "http://" + Address;
            }

            try
            {
                // Only used to test parsing: a malformed address throws and is reported here
                // instead of reaching the worker.
                new Uri(Address);
            }
            catch
            {
                IsBusy = false;
                MessageBox.Show("The URL you entered doesn't appear to be valid!");
                return;
            }

            // The old list is cleared before the download starts, so it stays empty if the
            // download fails.
            ViewModelInstances.GetMainPageInstance().ImagesToProcess.Clear();

            BackgroundWorker wk = new BackgroundWorker();
            wk.RunWorkerCompleted += new RunWorkerCompletedEventHandler(wk_RunWorkerCompleted);
            wk.DoWork += new DoWorkEventHandler(wk_DoWork);
            wk.RunWorkerAsync();
        }

        void wk_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = ParseImages();
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, so the list and message
        /// boxes are touched from there. A null result means ParseImages failed; an empty
        /// dictionary ends silently and leaves the window open.
        /// </summary>
        void wk_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var images = e.Result as Dictionary<string, string>;

            IsBusy = false;

            if (images == null)
            {
                MessageBox.Show("Sorry, there was a problem detecting images for your page!");
            }
            else if (images.Count > 0)
            {
                foreach (KeyValuePair<string, string> image in images)
                {
                    // Entries with an empty value are skipped; each value and key are passed to
                    // OptimizedImage in that order.
                    if (!string.IsNullOrEmpty(image.Value))
                    {
                        ViewModelInstances.GetMainPageInstance().ImagesToProcess.Add(
                            new OptimizedImageViewModel(
                                new OptimizedImage(image.Value, image.Key)));
                    }
                }

                ViewModelInstances.GetMainPageInstance().FolderWithWebImages = new DirectoryInfo(_dir);
                ViewModelInstances.GetMainPageInstance().SelectedPath = Address;
                ViewModelInstances.GetMainPageInstance().SetReadyToOptimize();

                RaiseClose();
            }
        }

        /// <summary>
        /// Any exception, including one from a bad Address, becomes null, which the completion
        /// handler reports as a failure.
        /// </summary>
        Dictionary<string, string> ParseImages()
        {
            try
            {
                WebUtils webUtils = new WebUtils(new Uri(this.Address));
                return webUtils.FindAllImages(FindImageType.All, _dir);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public event EventHandler Close;

        void RaiseClose()
        {
            if (Close != null)
                Close(this, EventArgs.Empty);
        }

    }
}
