using System.Windows;
using System.Windows.Controls;

namespace TalveVel._Main
{
    /// <summary>
    /// DiskPerfControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DiskPerfControl : UserControl
    {
        /// <summary>
        /// Only loads the layout; the grid has no content.
        /// </summary>
        public DiskPerfControl()
        {
            InitializeComponent();
        }
    }
}
