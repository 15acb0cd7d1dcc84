// Stand-in for RibbonControlsLibrary, Microsoft's separate ribbon download, which no registry
// serves: the six classes MainWindow uses, each deriving from the class of the same name in the
// framework's System.Windows.Controls.Ribbon, which does the work.
using System.Windows;

namespace Microsoft.Windows.Controls.Ribbon
{
    public class Ribbon : System.Windows.Controls.Ribbon.Ribbon
    {
    }

    public class RibbonTab : System.Windows.Controls.Ribbon.RibbonTab
    {
    }

    public class RibbonGroup : System.Windows.Controls.Ribbon.RibbonGroup
    {
    }

    public class RibbonButton : System.Windows.Controls.Ribbon.RibbonButton
    {
    }

    public class RibbonSplitButton : System.Windows.Controls.Ribbon.RibbonSplitButton
    {
    }

    public class RibbonMenuItem : System.Windows.Controls.Ribbon.RibbonMenuItem
    {
        /// <summary>
        /// The items made for a bound list are of this class too, so that MainWindow's
        /// History_Click knows them.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RibbonMenuItem();
        }
    }
}
