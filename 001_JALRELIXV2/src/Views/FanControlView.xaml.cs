/*
 * Code-behind for the fan control view that only loads its XAML.
 */
using System.Windows.Controls;

namespace JALRELIX.V2.Views
{
    public partial class FanControlView : UserControl
    {
        public FanControlView()
        {
            InitializeComponent();
        }
    }
}
