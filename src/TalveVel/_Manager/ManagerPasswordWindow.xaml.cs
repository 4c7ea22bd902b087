using System.Windows;
using norveRio;

namespace TalveVel._Manager
{
    /// <summary>
    /// Asks again for the password of the signed-in manager before a change.
    /// </summary>
    public partial class ManagerPasswordWindow : Window
    {
        public ManagerPasswordWindow()
        {
            InitializeComponent();
            Loaded += delegate { pwPasswordBox.Focus(); };
        }

        /// <summary>
        /// True when the password typed matches the one the manager signed in with.
        /// </summary>
        public static bool check(Window owner)
        {
            return new ManagerPasswordWindow() { Owner = owner }.ShowDialog() == true;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            if (pwPasswordBox.Password != App.setting.pw)
            {
                wMessageBox.show(this, "비밀번호가 올바르지 않습니다.", "비밀번호 확인", MessageBoxButton.OK, MessageBoxImage.Error);
                pwPasswordBox.Clear();
                return;
            }
            DialogResult = true;
        }
    }
}
