/*
 * A WPF user control that loads a list of managers from the server, shows it filtered by the
 * search box, and offers register, modify and delete actions from a context menu. A refresh posts
 * the auth value to /Manager/ManagerGetList, then decrypts, decompresses and deserializes the
 * reply. It merges each entry into the existing Manager object that has the same lowercased id,
 * installs the new map, and then redraws the list plus the store and server views that depend on
 * it. Dialogs and deletes finish by calling refreshButton_Click(null, null), which reloads
 * silently. Typing in the search box is debounced through a shared counter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ObvaZa;
using norveRio;

namespace TalveVel._Main
{
    /// <summary>
    /// ManagerControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ManagerControl : UserControl
    {
        /// <summary>
        /// Debounce counter for the search box: each keystroke takes a new value, and only the
        /// handler still holding the latest value after its delay redraws the list.
        /// </summary>
        int searchTextBoxIndex = 0;

        public ManagerControl()
        {
            InitializeComponent();
        }

        // Event - async
        public async void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the request runs so refreshes cannot overlap; it is
            // re-enabled as soon as the await returns, before parsing.
            refreshButton.IsEnabled = false;
            wHttpClientContext context = await wHttpClient.request("http", App.domainSet, "/Manager/ManagerGetList", null, new wHttpClientContext { requestContent = $"auth={App.auth}", requestTimeout = 10000 });
            refreshButton.IsEnabled = true;

            try
            {
                // Success needs both a 200 status and a successful deserialize of the decrypted,
                // decompressed bytes; any other outcome, or an exception in this block, falls
                // through to the failure path below.
                if (context.responseStatusCode == HttpStatusCode.OK &&
                    wJson.deserializeJsonFromBytes(out List<Manager> _managerList, App.encDecHttp.decompressAndDecrypt(context.responseContentBytes, App.encDecPasswordHttp)))
                {
                    var managerTempMap = new Dictionary<string, Manager>();

                    foreach (var manager in _managerList)
                    {
                        // Ids are lowercased so "AB" and "ab" resolve to one entry, and the last
                        // one in the response wins. An already known Manager instance is updated
                        // in place rather than replaced, so references held elsewhere see the new
                        // values.
                        var tempManager = Manager.getOne(manager._id.ToLowerInvariant()) ?? new Manager();
                        tempManager._bossId = manager._bossId?.ToLowerInvariant();
                        // A null or empty boss name is swapped for a display placeholder.
                        tempManager.bossName = string.IsNullOrEmpty(manager.bossName) ? "(없음)" : manager.bossName;
                        tempManager.deletedDate = manager.deletedDate;
                        tempManager._id = manager._id.ToLowerInvariant();
                        tempManager.lastLoginDate = manager.lastLoginDate;
                        tempManager.name = manager.name;
                        tempManager.syravanIds = manager.syravanIds;
                        tempManager.pw = manager.pw;
                        tempManager.registerDate = manager.registerDate;
                        tempManager.tel = manager.tel;
                        tempManager.type = manager.type;
                        managerTempMap[tempManager._id] = tempManager;
                    }

                    // setMap runs only after the loop, so every getOne lookup above still reads
                    // the map from before this refresh.
                    Manager.setMap(managerTempMap);
                    // access
                    App.managerType = Manager.getOne(App.id)?.type;
                    // These redraws come after the map swap because each of them reads the Manager
                    // data just installed.
                    updateManagerList();
                    Store.refreshByManager();
                    MainWindow.mainWindow.storeControl.storeListViewColumnSorter.refresh();
                    MainWindow.mainWindow.serverControl.serverListViewColumnSorter.refresh();
                    return;
                }
            }
            catch {; }

            // Programmatic calls pass null for both arguments, so only a real button click shows
            // the failure box.
            if (sender != null || e != null)
                wMessageBox.show(this, $"업체 목록을 가져오는 데 실패하였습니다. ({context.responseStatusCode})", "업체 목록 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Example: typing two characters within 300 ms sets the counter to 1 and then 2. The
            // first handler wakes holding 1, which no longer matches 2, so it skips; only the
            // second one updates.
            var index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if (index == searchTextBoxIndex)
            {
                updateManagerList();
            }
        }
        

        public void updateManagerList()
        {
            // The search text is passed as the filter, and ItemsSource gets the resulting
            // collection on each call.
            managerListView.ItemsSource = Manager.getListAsObservable(searchTextBox.Text);
        }

        private void managerListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Items are taken by position, so the menu's item order must be register, modify,
            // delete, delete completely, or these casts and assignments go to the wrong items.
            var i = 0;
            var managerListViewContextMenu = (ContextMenu)sender;
            var managerListViewContextMenuRegister = (MenuItem)managerListViewContextMenu.Items[i++];
            var managerListViewContextMenuModify = (MenuItem)managerListViewContextMenu.Items[i++];
            var managerListViewContextMenuDelete = (MenuItem)managerListViewContextMenu.Items[i++];
            var managerListViewContextMenuDeleteCompletely = (MenuItem)managerListViewContextMenu.Items[i++];

            var selectedManagerList = new List<Manager>();
            foreach (Manager manager in managerListView.SelectedItems)
            {
                selectedManagerList.Add(manager);
            }

            // Register needs exactly one selected manager, because that manager becomes the boss
            // of the new one.
            managerListViewContextMenuRegister.IsEnabled = selectedManagerList.Count == 1;
            managerListViewContextMenuRegister.Visibility = App.managerTypeVisibility; // access

            managerListViewContextMenuModify.IsEnabled = selectedManagerList.Count == 1;

            // Soft delete is blocked for the signed-in account and for entries already marked
            // deleted.
            managerListViewContextMenuDelete.IsEnabled = selectedManagerList.Count == 1 && selectedManagerList[0]._id != App.id && !selectedManagerList[0].isDeleted;
            managerListViewContextMenuDelete.Visibility = App.managerTypeVisibility; // access

            // Complete delete is still allowed on soft-deleted entries but never on the signed-in
            // account, and it is shown only to admins.
            managerListViewContextMenuDeleteCompletely.IsEnabled = selectedManagerList.Count == 1 && selectedManagerList[0]._id != App.id;
            managerListViewContextMenuDeleteCompletely.Visibility = App.isAdmin ? Visibility.Visible : Visibility.Collapsed; // access
        }

        private void managerListViewContextMenuRegister_Click(object sender, RoutedEventArgs e)
        {
            var _managerListViewSelectedManager = managerListView.SelectedItem as Manager;

            if (_managerListViewSelectedManager == null)
            {
                return;
            }

            // The selected manager's id becomes the new manager's _bossId.
            var managerWindow = new _Manager.ManagerWindow { Owner = Window.GetWindow(this), _bossId = _managerListViewSelectedManager._id, type = _Manager.ManagerWindow.Type.RegisterAnother };
            managerWindow.ShowDialog();

            // Only a confirmed dialog triggers a reload, and it is silent because of the null
            // arguments.
            if (managerWindow.DialogResult == true)
                refreshButton_Click(null, null);
        }

        private void managerListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
        {
            // Double-click also lands here, so the same single-selection rules apply to it.
            if (managerListView.SelectedItems.Count == 0)
                return;
            if (managerListView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.", "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var _managerListViewSelectedManager = managerListView.SelectedItem as Manager;

            if (_managerListViewSelectedManager == null)
            {
                return;
            }

            // Modify keeps the manager's current boss and picks ModifyMe when the selected entry
            // is the signed-in user.
            var managerWindow = new _Manager.ManagerWindow { Owner = Window.GetWindow(this), _bossId = _managerListViewSelectedManager._bossId };
            managerWindow.type = _managerListViewSelectedManager._id == App.id ? _Manager.ManagerWindow.Type.ModifyMe : _Manager.ManagerWindow.Type.ModifyAnother;
            managerWindow.manager = _managerListViewSelectedManager;
            managerWindow.ShowDialog();

            if (managerWindow.DialogResult == true)
                refreshButton_Click(null, null);
        }

        private async void managerListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            if (managerListView.SelectedItems.Count == 0)
                return;
            if (managerListView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, "삭제는 한 번에 하나씩만 할 수 있습니다.", "삭제 개수 제한", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var _managerListViewSelectedManager = managerListView.SelectedItem as Manager;
            // Repeats the menu's enable rules inside the handler, so the rules also hold if the
            // handler is reached while a disabled item was bypassed.
            if (_managerListViewSelectedManager == null || _managerListViewSelectedManager._id == App.id || _managerListViewSelectedManager.isDeleted)
            {
                return;
            }

            // Both the Yes answer and the password check must pass before any request is sent.
            if (wMessageBox.show(this, $"선택된 업체를 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            if (!_Manager.ManagerPasswordWindow.check(Window.GetWindow(this)))
            {
                return;
            }

            try
            {
                // The predicate names OK and Conflict, but anything other than OK still shows the
                // failure box with its status code.
                var context = await wHttpClient.request("http", App.domainSet, "/Manager/ManagerDelete", (System.Net.HttpStatusCode i) => i == HttpStatusCode.OK || i == HttpStatusCode.Conflict, new wHttpClientContext { requestContent = $"auth={App.auth}&_managerId={App.encryptHttp(_managerListViewSelectedManager._id)}", requestTimeout = 10000 });
                if (context.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"삭제를 실패하였습니다. ({context.responseStatusCode})", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            catch
            {; }

            // The store list is reloaded as well, because deleting a manager changes the store
            // data.
            refreshButton_Click(null, null);
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }

        private async void managerListViewContextMenuDeleteCompletely_Click(object sender, RoutedEventArgs e)
        {
            if (managerListView.SelectedItems.Count == 0)
                return;
            if (managerListView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, "삭제는 한 번에 하나씩만 할 수 있습니다.", "삭제 개수 제한", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var _managerListViewSelectedManager = managerListView.SelectedItem as Manager;
            if (_managerListViewSelectedManager == null || _managerListViewSelectedManager._id == App.id)
            {
                return;
            }

            // The warning says that sub-entries are deleted too; unlike soft delete, no password
            // check follows this confirmation.
            if (wMessageBox.show(this, $"선택된 업체를 완전히 삭제하시겠습니까?\r\n\r\n경고! 하위 업체들까지 모두 삭제됩니다!", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // Same request shape as soft delete, sent to the complete-delete endpoint with the
                // encrypted manager id.
                var context = await wHttpClient.request("http", App.domainSet, "/Manager/ManagerDeleteCompletely", (System.Net.HttpStatusCode i) => i == HttpStatusCode.OK || i == HttpStatusCode.Conflict, new wHttpClientContext { requestContent = $"auth={App.auth}&_managerId={App.encryptHttp(_managerListViewSelectedManager._id)}", requestTimeout = 10000 });
                if (context.responseStatusCode != HttpStatusCode.OK)
                {
                    wMessageBox.show(this, $"삭제를 실패하였습니다. ({context.responseStatusCode})", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            catch
            {; }

            // Both lists reload here after success or a swallowed exception, but not after a
            // non-OK status, which returns early.
            refreshButton_Click(null, null);
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }
        
        private void managerListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Null arguments are fine because the modify handler reads only the list view's
            // selection.
            this.managerListViewContextMenuModify_Click(null, null);
        }
    }
}
