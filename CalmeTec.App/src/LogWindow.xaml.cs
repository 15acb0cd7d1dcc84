using System.Windows;

namespace CalmeTec.App
{
    /// <summary>
    /// Shows an image's optimization log.
    /// </summary>
    public partial class LogWindow : Window
    {
        public LogWindow(string log)
        {
            InitializeComponent();
            logText.Text = log;
        }
    }
}
