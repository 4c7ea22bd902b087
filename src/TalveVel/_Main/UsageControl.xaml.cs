using System.Windows.Controls;

namespace TalveVel._Main
{
    public partial class UsageControl : UserControl
    {
        /// <summary>
        /// An empty control that only loads its layout.
        /// </summary>
        public UsageControl()
        {
            InitializeComponent();
        }
    }
}
