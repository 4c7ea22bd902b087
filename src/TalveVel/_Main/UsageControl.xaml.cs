using System.Windows.Controls;

namespace TalveVel._Main
{
    public partial class UsageControl : UserControl
    {
        /// <summary>
        /// Shows the Usage given as DataContext.
        /// </summary>
        public UsageControl()
        {
            InitializeComponent();
        }
    }
}
