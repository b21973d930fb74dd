/*
 * Code-behind for the settings view; it only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace JALRELIX.V2.Views
{
    public partial class SystemSettingView : UserControl
    {
        public SystemSettingView()
        {
            InitializeComponent();
        }
    }
}
