/*
 * Code-behind for the diagnosis view; it only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace JALRELIX.V2.Views
{
    public partial class SystemDiagnosisView : UserControl
    {
        public SystemDiagnosisView()
        {
            InitializeComponent();
        }
    }
}
