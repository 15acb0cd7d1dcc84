using System.Windows;

namespace CalmeTec.App
{
    /// <summary>
    /// Shows the program's name and version; OK closes it.
    /// </summary>
    public partial class about : Window
    {
        public about()
        {
            InitializeComponent();
        }
    }
}
