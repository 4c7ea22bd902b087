/*
 * Registers a new store through the server's StoreRegister HTTP endpoint, using an owner picked
 * from the non-deleted managers and the name, store type and client licence typed into the window.
 * The constructor fills the owner list. The click handler checks the inputs in order and stops at
 * the first bad one with a message. It then posts the store as JSON, and on an OK status refreshes
 * the main window's store list and closes the dialog.
 */
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using ObvaZa;
using norveRio;

namespace TalveVel._Main
{
    /// <summary>
    /// Registers a store: owner, name, type and licence, like SettingControl's first group.
    /// </summary>
    public partial class StoreRegisterWindow : Window
    {
        public StoreRegisterWindow()
        {
            InitializeComponent();

            // Deleted managers are left out and the rest are sorted by name; each item shows
            // nameIdStr and carries the Manager in Tag for the click handler.
            foreach (Manager i in Manager.getListAsIEnumerable().Where(i => !i.isDeleted).OrderBy(i => i.name))
            {
                managerComboBox.Items.Add(new ComboBoxItem() { Content = i.nameIdStr, Tag = i });
            }
        }

        private async void registerButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, or an item whose Tag is not a Manager, the as-casts give null
            // and the user is asked to choose an owner.
            var manager = (managerComboBox.SelectedItem as ComboBoxItem)?.Tag as Manager;
            if (manager == null)
            {
                wMessageBox.show(this, "매장 소유자를 선택하세요.", "매장 소유자 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Trimmed first, so a name of only spaces counts as empty.
            string name = nameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                wMessageBox.show(this, "매장 이름을 입력하세요.", "매장 이름 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The combo box index is cast straight to the enum, so the item order in the XAML must
            // follow the enum's values.
            var clientLicenseType = (ClientLicenseType)clientLicenseTypeComboBox.SelectedIndex;
            string clientLicenseCountStr = clientLicenseCountTextBox.Text?.Trim();
            // As in the store's settings: a long licence needs a count, and 0 is a count.
            if (clientLicenseType == ClientLicenseType.Long && string.IsNullOrEmpty(clientLicenseCountStr))
            {
                wMessageBox.show(this, "사용할 클라이언트 라이센스 수를 입력하세요.", "클라이언트 라이센스 수 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An empty or non-numeric count parses to 0, so a non-Long licence with a blank field
            // is sent with a count of 0.
            int.TryParse(clientLicenseCountStr, out int clientLicenseCount);
            // Accepts 0 to 999; for example 1000 or -1 stops here.
            if (clientLicenseCount < 0 || clientLicenseCount >= 1000)
            {
                wMessageBox.show(this, "사용 가능한 클라이언트 수는 0 이상 1000 미만이어야 합니다.", "사용 가능한 클라이언트 수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The body names the owner by _id and sends the store type as the store type combo
            // box's index; the request times out after 10000 ms.
            var context = new wHttpClientContext()
            {
                requestContent = wJson.serializeJsonToString(new
                {
                    clientLicenseCount = clientLicenseCount,
                    clientLicenseType = (int)clientLicenseType,
                    _managerId = manager._id,
                    name = name,
                    type = storeTypeComboBox.SelectedIndex
                }),
                requestContentType = "application/json",
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            // Inputs stay disabled only while the request is awaited and come back whatever the
            // status.
            grid.IsEnabled = registerButton.IsEnabled = false;
            await wHttpClient.request("http", App.domainSet, "/Manager/StoreRegister", null, context);
            grid.IsEnabled = registerButton.IsEnabled = true;
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, string.Format("등록을 실패하였습니다. ({0})", context.responseStatusCode), "등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The main window's store list is reloaded by calling its refresh handler directly
            // with null arguments.
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
            DialogResult = true;
        }
    }
}
