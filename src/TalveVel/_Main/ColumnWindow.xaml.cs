/*
 * Lets the user choose which of sixteen columns are shown, by mirroring the matching boolean flags
 * of the shared App.setting object into same-named check boxes. On load the check boxes take the
 * current values. Reset fills them from a freshly constructed Setting but changes nothing stored.
 * Only the OK handler copies the check boxes back into App.setting, saves it and ends the dialog,
 * so closing the window any other way leaves the settings as they were.
 */
using System.Windows;

namespace TalveVel._Main
{
    public partial class ColumnWindow : Window
    {
        public ColumnWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the live shared settings, so the dialog always opens with the state last saved
            // or changed elsewhere in the running app rather than with defaults.
            column_isOnline.IsChecked = App.setting.column_isOnline;
            column_managerNameId.IsChecked = App.setting.column_managerNameId;
            column_storeName.IsChecked = App.setting.column_storeName;
            column_serverName.IsChecked = App.setting.column_serverName;
            column_serverType.IsChecked = App.setting.column_serverType;
            column_openedIpEndPoint.IsChecked = App.setting.column_openedIpEndPoint;
            column_remoteControl.IsChecked = App.setting.column_remoteControl;
            column_windowsVersion.IsChecked = App.setting.column_windowsVersion;
            column_serverVersion.IsChecked = App.setting.column_serverVersion;
            column_clientOnlineCount.IsChecked = App.setting.column_clientOnlineCount;
            column_dumpFileCount.IsChecked = App.setting.column_dumpFileCount;
            column_writebackDiskFreeSize.IsChecked = App.setting.column_writebackDiskFreeSize;
            column_cpu.IsChecked = App.setting.column_cpu;
            column_memory.IsChecked = App.setting.column_memory;
            column_network.IsChecked = App.setting.column_network;
            column_diskStatus.IsChecked = App.setting.column_diskStatus;
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            // A new Setting instance supplies the reset values. Only the check boxes change here,
            // so a reset is still undone if the dialog is closed without OK.
            var setting = new Setting();
            column_isOnline.IsChecked = setting.column_isOnline;
            column_managerNameId.IsChecked = setting.column_managerNameId;
            column_storeName.IsChecked = setting.column_storeName;
            column_serverName.IsChecked = setting.column_serverName;
            column_serverType.IsChecked = setting.column_serverType;
            column_openedIpEndPoint.IsChecked = setting.column_openedIpEndPoint;
            column_remoteControl.IsChecked = setting.column_remoteControl;
            column_windowsVersion.IsChecked = setting.column_windowsVersion;
            column_serverVersion.IsChecked = setting.column_serverVersion;
            column_clientOnlineCount.IsChecked = setting.column_clientOnlineCount;
            column_dumpFileCount.IsChecked = setting.column_dumpFileCount;
            column_writebackDiskFreeSize.IsChecked = setting.column_writebackDiskFreeSize;
            column_cpu.IsChecked = setting.column_cpu;
            column_memory.IsChecked = setting.column_memory;
            column_network.IsChecked = setting.column_network;
            column_diskStatus.IsChecked = setting.column_diskStatus;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with true turns a null (indeterminate) check box into false, because each
            // setting flag is a plain bool.
            App.setting.column_isOnline = column_isOnline.IsChecked == true;
            App.setting.column_managerNameId = column_managerNameId.IsChecked == true;
            App.setting.column_storeName = column_storeName.IsChecked == true;
            App.setting.column_serverName = column_serverName.IsChecked == true;
            App.setting.column_serverType = column_serverType.IsChecked == true;
            App.setting.column_openedIpEndPoint = column_openedIpEndPoint.IsChecked == true;
            App.setting.column_remoteControl = column_remoteControl.IsChecked == true;
            App.setting.column_windowsVersion = column_windowsVersion.IsChecked == true;
            App.setting.column_serverVersion = column_serverVersion.IsChecked == true;
            App.setting.column_clientOnlineCount = column_clientOnlineCount.IsChecked == true;
            App.setting.column_dumpFileCount = column_dumpFileCount.IsChecked == true;
            App.setting.column_writebackDiskFreeSize = column_writebackDiskFreeSize.IsChecked == true;
            App.setting.column_cpu = column_cpu.IsChecked == true;
            App.setting.column_memory = column_memory.IsChecked == true;
            App.setting.column_network = column_network.IsChecked == true;
            App.setting.column_diskStatus = column_diskStatus.IsChecked == true;
            // Persists all sixteen flags in one call after every field has been assigned, so the
            // saved state never holds a partial update.
            App.setting.save();

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true, which tells the caller the columns changed.
            DialogResult = true;
        }
    }
}
