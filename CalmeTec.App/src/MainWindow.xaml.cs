using GalaSoft.MvvmLight.Messaging;
using CalmeTec.Core;
using CalmeTec.ViewModel;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace CalmeTec.App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The window binds to the shared main page instance, the same one that the drop and
            // browse handlers write SelectedPath to, so a chosen path shows up in the bound UI.
            this.DataContext = ViewModelInstances.GetMainPageInstance();

            // register with the mvvm-light messenger for the logview so that the log can be shown for a selected image
            Messenger.Default.Register<LogViewMessage>(this, (log) =>
            {
                LogWindow logwindow = new LogWindow(log.Log);
                logwindow.Owner = this;
                logwindow.ShowDialog();
            });

            Messenger.Default.Register<DiffViewMessage>(this, (msg) =>
            {
                showdiff diffwindow = new showdiff(msg.OriginalPath, msg.OptimizedPath);
                diffwindow.Owner = this;
                diffwindow.ShowDialog();
            });

            // Preview events tunnel from the window down, so the window decides on file drops
            // before any child control sees them. DragOver gets the same check, so a refused drag
            // is never dropped.
            this.PreviewDragEnter += new DragEventHandler(MainWindow_PreviewDragEnter);
            this.PreviewDragOver += new DragEventHandler(MainWindow_PreviewDragEnter);
            this.PreviewDrop += new DragEventHandler(MainWindow_PreviewDrop);
        }

        private void MainWindow_PreviewDrop(object sender, DragEventArgs e)
        {
            // A part from another app was dropped on the window

            // we assume that only one item is moved, therfore only the first element of the path array is handled, seems to be the best solution
            String[] paths = (String[])e.Data.GetData(DataFormats.FileDrop, true);

            // in either case the command will stay the same, because the MainPage can work out both cases inside the model
                ViewModelInstances.GetMainPageInstance().SelectedPath = paths[0];

            e.Handled = true;
        }

        private void MainWindow_PreviewDragEnter(object sender, DragEventArgs e)
        {
            bool dropok = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                String[] paths = (String[])e.Data.GetData(DataFormats.FileDrop, true);

                if (paths.Length > 1)
                {
                    // no multiselect for now, possibly removed in the future
                    dropok = false;
                }

                // A single dropped path is accepted only for an existing folder that PathUtils
                // allows or an existing file that PathUtils allows.
                else if ((Directory.Exists(paths[0]) && PathUtils.IsFolderAllowed(paths[0])) ||
                    (File.Exists(paths[0]) && PathUtils.IsFileAllowed(paths[0])))
                {
                    dropok = true;
                }
                else
                {
                    dropok = false; // only images and folders can be dragged for opening
                }
            }

            if (dropok)
            {
                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled keeps child controls from overriding the Effects chosen
            // here.
            e.Handled = true;
        }

        /// <summary>
        /// shows the about dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            about acwindow = new about();
            acwindow.Owner = this;
            acwindow.ShowDialog();
        }

        /// <summary>
        /// shows options dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Options_Click(object sender, RoutedEventArgs e)
        {
            options optionsWin = new options()
            {
                Owner = this,
                DataContext = ViewModelInstances.SettingsInstance
            };
            // ShowDialog blocks, so SettingsChanged runs after the dialog closes, whatever button
            // closed it.
            optionsWin.ShowDialog();
            // apply settings when the dialog is closed
            ViewModelInstances.GetMainPageInstance().SettingsChanged();
        }

        /// <summary>
        /// shows the license dialog
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void License_Click(object sender, RoutedEventArgs e)
        {
            enterlicense lic = new enterlicense()
            {
                Owner = this,
            };
            lic.Initialize(ViewModelInstances.LicenseInstance);
            lic.ShowDialog();
            // The main page is told about the licence after the dialog closes, even if nothing was
            // entered.
            ViewModelInstances.GetMainPageInstance().RegisteredLicense();
        }

        /// <summary>
        /// used for the footer website link
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void link_Website(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.optimizer-site.example");
        }

        /// <summary>
        /// load images from history menu
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void History_Click(object sender, RoutedEventArgs e)
        {
            // MenuItem.Click from a split button arrives here both for its menu items and for the
            // button part, so OriginalSource tells the two apart.
            if (e.OriginalSource is Microsoft.Windows.Controls.Ribbon.RibbonMenuItem)
            {
                var source = (MenuItem)e.OriginalSource;
                var path = source.Header.ToString();
                // Existing paths are tried first, then web addresses, then the fixed labels, which
                // must match the RibbonMenuItem headers in the XAML exactly.
                if (File.Exists(path) || Directory.Exists(path))
                {
                    ViewModelInstances.GetMainPageInstance().SelectedPath = path;
                }
                else if (path.StartsWith("http"))
                {
                    // open a webpage
                    EnterPageWindow ep = new EnterPageWindow()
                    {
                        Owner = this
                    };
                    // Address is set before parsing is requested, and the window is already shown
                    // when parsing starts.
                    var epdt = ep.DataContext as EnterPageViewModel;
                    epdt.Address = path;
                    ep.Show();
                    epdt.ParseImagesFromAddress();
                }
                else if (path == "Browse for file")
                {
                    // open file dialog
                    OpenImage();
                }
                else if (path == "Browse for folder")
                {
                    // open folder dialog
                    OpenFolder();
                }
                else if (path == "Enter web page")
                {
                    OpenWebpage();
                }
            }
            else if (e.OriginalSource is Microsoft.Windows.Controls.Ribbon.RibbonSplitButton)
            {
                // HeaderKeyTip identifies which split button was pressed, so these letters must
                // stay in step with the XAML.
                if (((Microsoft.Windows.Controls.Ribbon.RibbonSplitButton)e.OriginalSource).HeaderKeyTip == "F")
                {
                    OpenFolder();
                }
                else if (((Microsoft.Windows.Controls.Ribbon.RibbonSplitButton)e.OriginalSource).HeaderKeyTip == "I")
                {
                    OpenImage();
                }
                else if (((Microsoft.Windows.Controls.Ribbon.RibbonSplitButton)e.OriginalSource).HeaderKeyTip == "W")
                {
                    OpenWebpage();
                }
                // Handled stops the same click from bubbling to ancestors.
                e.Handled = true;
            }
        }

        private void OpenImage()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Image Files (*.gif, *.jpg, *.jpeg, *.png)|*.gif;*.jpg;*.jpeg;*.png|All Files (*.*)|*.*";
            ofd.CheckFileExists = true;
            ofd.Multiselect = false;
            // Only an explicit true means the user confirmed; false and null both mean cancel.
            bool? result = ofd.ShowDialog();
            if (result == true)
            {
                ViewModelInstances.GetMainPageInstance().SelectedPath = ofd.FileName;
            }
        }

        private void OpenFolder()
        {
            // WPF has no folder picker, so the Windows Forms dialog is used and its DialogResult
            // is checked instead of a bool?.
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ViewModelInstances.GetMainPageInstance().SelectedPath = fbd.SelectedPath;
            }
        }

        private void OpenWebpage()
        {
            EnterPageWindow ep = new EnterPageWindow()
            {
                Owner = this
            };
            // Unlike the other dialogs, this one is modeless, so the main window stays usable
            // while a page is entered.
            ep.Show();
        }

        /// <summary>
        /// Start the optimization process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartOptimizing_Click(object sender, RoutedEventArgs e)
        {
            ViewModelInstances.GetMainPageInstance().StartOptimization();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Applying results is gated on the licence; without one, the apply window is never
            // created.
            if(!SettingsUtil.Current.HasLicense)
            {
                MessageBox.Show("Optimizations can only be applied in the unlocked version! \n", "You need the unlocked version!",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // applies the optimizations to the local files
            apply win = new apply()
            {
                Owner = this,
                DataContext = ViewModelInstances.ApplyInstance
            };
            win.ShowDialog();
        }

        private void Export_Click(object sender, RoutedEventArgs args)
        {
            var sfd = new SaveFileDialog();
            sfd.Filter = "CSV|*.csv";
            sfd.AddExtension = true;
            if (sfd.ShowDialog() == true)
            {
                string outDelimiter;
                // The culture's list separator is used so spreadsheets in that locale split the
                // columns, for example "," in en-US and ";" in de-DE; ";" is the fallback when
                // none is set.
                if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator == null)
                    outDelimiter = ";";
                else
                    outDelimiter = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

                StringBuilder csv = new StringBuilder();

                //add header line
                csv.AppendFormat("\"Path\"{0}\"Size(bytes)\"{0}\"Optimize size(bytes)\"{0}\"Improvement(%)\"", outDelimiter)
                    .AppendLine();

                foreach (var image in ViewModelInstances.GetMainPageInstance().ImagesToProcess)
                {
                    // Web images are listed by ImageUrl, and local images fall back to the
                    // original file's full path.
                    csv.AppendFormat("\"{1}\"{0}\"{2}\"{0}\"{3}\"{0}\"{4}\"",outDelimiter, image.OptimizedImage.ImageUrl ?? image.OptimizedImage.Original.FullName, 
                        image.OriginalLength, image.OptimizedLength, image.SavedPercentage).AppendLine();
                }

                // WriteAllText replaces any existing file and writes UTF-8 without a byte order
                // mark.
                File.WriteAllText(sfd.FileName, csv.ToString());
                    
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.optimizer-site.example/help");
        }

        private void QuickStart_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.optimizer-site.example/quickstart");
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.optimizer-site.example/contact#form");
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            about acwindow = new about();
            acwindow.Owner = this;
            acwindow.ShowDialog();
        }

        /// <summary>
        /// opens a browser to the buy webpage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RemoveLimitation_click(object sender, RoutedEventArgs e)
        {
            // Process.Start with a web address opens it in the default browser, as the other help
            // links do.
            System.Diagnostics.Process.Start("http://www.optimizer-site.example/buy");
        }
    }
}
