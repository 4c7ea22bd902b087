/*
 * Dialog for choosing which columns of the store client list are shown, with one check box per
 * App.setting flag of the same name. Window_Loaded copies the current flags into the boxes.
 * resetButton_Click copies the defaults of a fresh Setting into them without saving.
 * okButton_Click writes every box back and saves. Closing the window any other way leaves
 * App.setting unchanged, so a reset only takes effect after OK, and a new column needs its flag
 * handled in all three methods.
 */
using System.Windows;

namespace TalveVel._Store
{
    public partial class ColumnWindow : Window
    {
        public ColumnWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the dialog opens, so the boxes always start from the currently saved
        /// flags.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each box mirrors the App.setting flag with the same name. Nothing is written back
            // until okButton_Click runs.
            store_column_isOnline.IsChecked = App.setting.store_column_isOnline;

            store_column_number.IsChecked = App.setting.store_column_number;
            store_column_groupName.IsChecked = App.setting.store_column_groupName;
            store_column_hostName.IsChecked = App.setting.store_column_hostName;
            store_column_addressIp_mac.IsChecked = App.setting.store_column_addressIp_mac;
            store_column_pxeSsd.IsChecked = App.setting.store_column_pxeSsd;
            store_column_diskRead_diskWrite.IsChecked = App.setting.store_column_diskRead_diskWrite;
            store_column_diskPerf.IsChecked = App.setting.store_column_diskPerf;
            store_column_firstFileDiskName_writebackSize.IsChecked = App.setting.store_column_firstFileDiskName_writebackSize;
            store_column_primaryServerName_connectedServerName.IsChecked = App.setting.store_column_primaryServerName_connectedServerName;
            store_column_elapsed_rdp_vnc.IsChecked = App.setting.store_column_elapsed_rdp_vnc;
            store_column_winVer_clientVer.IsChecked = App.setting.store_column_winVer_clientVer;
            store_column_baseboard_cpu_memory.IsChecked = App.setting.store_column_baseboard_cpu_memory;
            store_column_gpu_nic.IsChecked = App.setting.store_column_gpu_nic;
            store_column_monitor_resolution2.IsChecked = App.setting.store_column_monitor_resolution2;
            store_column_status.IsChecked = App.setting.store_column_status;
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            // A newly constructed Setting supplies the default value of each flag. These defaults
            // are only shown in the boxes here, and App.setting itself changes only when OK is
            // pressed.
            var setting = new Setting();
            store_column_isOnline.IsChecked = setting.store_column_isOnline;

            store_column_number.IsChecked = setting.store_column_number;
            store_column_groupName.IsChecked = setting.store_column_groupName;
            store_column_hostName.IsChecked = setting.store_column_hostName;
            store_column_addressIp_mac.IsChecked = setting.store_column_addressIp_mac;
            store_column_pxeSsd.IsChecked = setting.store_column_pxeSsd;
            store_column_diskRead_diskWrite.IsChecked = setting.store_column_diskRead_diskWrite;
            store_column_diskPerf.IsChecked = setting.store_column_diskPerf;
            store_column_firstFileDiskName_writebackSize.IsChecked = setting.store_column_firstFileDiskName_writebackSize;
            store_column_primaryServerName_connectedServerName.IsChecked = setting.store_column_primaryServerName_connectedServerName;
            store_column_elapsed_rdp_vnc.IsChecked = setting.store_column_elapsed_rdp_vnc;
            store_column_winVer_clientVer.IsChecked = setting.store_column_winVer_clientVer;
            store_column_baseboard_cpu_memory.IsChecked = setting.store_column_baseboard_cpu_memory;
            store_column_gpu_nic.IsChecked = setting.store_column_gpu_nic;
            store_column_monitor_resolution2.IsChecked = setting.store_column_monitor_resolution2;
            store_column_status.IsChecked = setting.store_column_status;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool. Comparing it with != false counts an indeterminate
            // null as checked, so only a box that is explicitly unchecked hides its column.
            App.setting.store_column_isOnline = (store_column_isOnline.IsChecked != false);

            App.setting.store_column_number = (store_column_number.IsChecked != false);
            App.setting.store_column_groupName = (store_column_groupName.IsChecked != false);
            App.setting.store_column_hostName = (store_column_hostName.IsChecked != false);
            App.setting.store_column_addressIp_mac = (store_column_addressIp_mac.IsChecked != false);
            App.setting.store_column_pxeSsd = (store_column_pxeSsd.IsChecked != false);
            App.setting.store_column_diskRead_diskWrite = (store_column_diskRead_diskWrite.IsChecked != false);
            App.setting.store_column_diskPerf = (store_column_diskPerf.IsChecked != false);
            App.setting.store_column_firstFileDiskName_writebackSize = (store_column_firstFileDiskName_writebackSize.IsChecked != false);
            App.setting.store_column_primaryServerName_connectedServerName = (store_column_primaryServerName_connectedServerName.IsChecked != false);
            App.setting.store_column_elapsed_rdp_vnc = (store_column_elapsed_rdp_vnc.IsChecked != false);
            App.setting.store_column_winVer_clientVer = (store_column_winVer_clientVer.IsChecked != false);
            App.setting.store_column_baseboard_cpu_memory = (store_column_baseboard_cpu_memory.IsChecked != false);
            App.setting.store_column_gpu_nic = (store_column_gpu_nic.IsChecked != false);
            App.setting.store_column_monitor_resolution2 = (store_column_monitor_resolution2.IsChecked != false);
            App.setting.store_column_status = (store_column_status.IsChecked != false);

            // All flags are saved together, once every box has been copied.
            App.setting.save();
            // Setting DialogResult closes the dialog and makes ShowDialog return true, which tells
            // OK apart from a plain close.
            DialogResult = true;
        }
    }
}
