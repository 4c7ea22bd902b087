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
        /// Shows the List&lt;DiskPerfData&gt; given as DataContext.
        /// </summary>
        public DiskPerfControl()
        {
            InitializeComponent();
        }
    }
}
