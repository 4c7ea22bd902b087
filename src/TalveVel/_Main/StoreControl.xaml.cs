/*
 * Store list tab. A refresh fetches the store list from the server, decrypts and deserializes it,
 * and merges it into existing Store objects keyed by upper-cased id. It publishes the result
 * through Store.setMap, then redraws this list and the server and manager views. Search typing is
 * debounced before the list is refiltered. Context menu items register, modify, soft-delete and
 * completely delete stores; each delete posts the selected ids and then refreshes the store and
 * manager lists. Throughout, calling refreshButton_Click with null sender and args means
 * "background refresh": on failure it shows no message.
 */
using ObvaZa;
using TalveVel._Manager;
using TalveVel._Store;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace TalveVel
{
    namespace _Main
    {
        //==============================================================
        //==============================================================
        //==============================================================
        public partial class StoreControl : UserControl
        {
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            //==========================================================
            public wListViewColumnSorter storeListViewColumnSorter;
            /// <summary>
            /// Debounce counter; each keystroke takes a new number and only the latest one may
            /// refresh the list.
            /// </summary>
            int searchTextBoxIndex = 0;

            //==========================================================
            public StoreControl()
            {
                InitializeComponent();

                // Default sort is ascending; each entry gives the bound property and the direction
                // its column starts with when first clicked.
                this.storeListViewColumnSorter = new wListViewColumnSorter(this.storeListView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort[]
                {
                    new wListViewColumnSorter.Sort("managerNameIdStr", ListSortDirection.Ascending),
                    new wListViewColumnSorter.Sort("name", ListSortDirection.Ascending),
                    new wListViewColumnSorter.Sort("typeStr", ListSortDirection.Ascending),
                    new wListViewColumnSorter.Sort("registerDate", ListSortDirection.Descending),
                    new wListViewColumnSorter.Sort("deletedDate", ListSortDirection.Descending),
                    new wListViewColumnSorter.Sort("serverCount", ListSortDirection.Descending),
                    new wListViewColumnSorter.Sort("clientCount", ListSortDirection.Descending),
                    new wListViewColumnSorter.Sort("clientLicenseType", ListSortDirection.Ascending),
                    new wListViewColumnSorter.Sort("clientLicenseCount", ListSortDirection.Descending)
                });
            }

            //==========================================================
            public async void refreshButton_Click(object sender, RoutedEventArgs e)
            {
                // Both refresh buttons stay disabled while the request is in flight and are
                // re-enabled after it returns, whatever the status.
                this.refreshButton.IsEnabled = false;
                MainWindow.mainWindow.serverControl.refreshButton.IsEnabled = false;
                wHttpClientContext context = await wHttpClient.request("http", App.domainSet, "/Manager/StoreGetList", null,
                    new wHttpClientContext()
                    {
                        requestContent = "auth=" + App.auth,
                        requestTimeout = 1 * 10000
                    });
                this.refreshButton.IsEnabled = true;
                MainWindow.mainWindow.serverControl.refreshButton.IsEnabled = true;

                try
                {
                    // Success needs both an OK status and a successful decrypt and deserialize;
                    // otherwise, or if anything below throws, control falls through to the failure
                    // message.
                    if (context.responseStatusCode == HttpStatusCode.OK &&
                        wJson.deserializeJsonFromBytes(out List<Store> storeList, App.encDecHttp.decompressAndDecrypt(context.responseContentBytes, App.encDecPasswordHttp)))
                    {
                        List<Store> stores = new List<Store>();

                        foreach (Store store in storeList)
                        {
                            // Reuses the existing Store instance for this id, so fields not copied
                            // below, such as live, carry over between refreshes; an unknown id
                            // gets a new Store.
                            Store _store = Store.getById(store._id.ToUpperInvariant()) ?? new Store();

                            _store.clientCount = store.clientCount;
                            _store.clientLicenseCount = store.clientLicenseCount;
                            _store.clientLicenseType = store.clientLicenseType;
                            _store.deletedDate = store.deletedDate;
                            _store.disks = store.disks;
                            _store._id = store._id.ToUpperInvariant();
                            _store._managerId = store._managerId;
                            _store.name = store.name;
                            _store.registerDate = store.registerDate;
                            // Servers are merged by upper-cased id the same way. While the Select
                            // runs, _store.servers still holds the previous list, because ToList
                            // finishes before the assignment. Servers absent from the new response
                            // are dropped, and a new Store has null servers, so every server there
                            // is new.
                            _store.servers = store.servers.Select(server =>
                            {
                                string _id = server._id.ToUpperInvariant();
                                Server _server = _store.servers?.Find(i => i._id == _id) ?? new Server();

                                _server._id = _id;
                                _server.bindIp = server.bindIp;
                                _server.isDisabled = server.isDisabled;
                                _server.lastOpenedIpUInt = server.lastOpenedIpUInt;
                                _server.name = server.name;
                                _server.type = server.type;

                                return _server;
                            }).ToList();
                            _store.type = store.type;

                            stores.Add(_store);
                        }

                        // The merged list is published before any of the views below are redrawn.
                        Store.setMap(stores);
                        messageTextBlock.Visibility = (stores.Count == 0) ? Visibility.Visible : Visibility.Hidden;

                        // All is true for an empty list, so the server tab's message also shows
                        // when there are no stores at all.
                        MainWindow.mainWindow.serverControl.messageTextBlock.Visibility = stores.All(i => i.servers.Count == 0) ? Visibility.Visible : Visibility.Hidden;

                        updateStoreList();
                        Manager.refreshByStore();
                        MainWindow.mainWindow.serverControl.updateServerList();
                        MainWindow.mainWindow.managerControl.updateManagerList();

                        // One-shot auto-open by exact store name. An existing StoreWindow is shown
                        // if there is one; otherwise a new one is created with auto set. The name
                        // is cleared afterwards even when not found, so the lookup runs only once.
                        if (App.autoOpenStore != null)
                        {
                            Store store = stores.Find(i => i.name == App.autoOpenStore);

                            if (store == null)
                            {
                                wMessageBox.show(this, "\"" + App.autoOpenStore + "\" 매장 이름이 존재하지 않습니다.",
                                    "매장 열기 실패", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                            }
                            else if (!store.live.showWindow("StoreWindow"))
                            {
                                store.live.setWindow("StoreWindow", new StoreWindow()
                                {
                                    auto = true,
                                    _storeId = store._id
                                });
                            }

                            App.autoOpenStore = null;
                        }

                        // Returning here skips the failure message below.
                        return;
                    }
                }
                catch
                {
                }

                // Only calls with a non-null sender or args report failure, so timer refreshes and
                // refreshes after a delete stay silent.
                if (sender != null || e != null)
                {
                    wMessageBox.show(this, string.Format("매장 목록을 가져오는 데 실패하였습니다. ({0})", context.responseStatusCode),
                        "매장 목록 가져오기 실패", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                }
            }

            //==========================================================
            async private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
            {
                // Example: typing three characters quickly takes indices 1, 2 and 3; the first two
                // wake after 300 ms, see the counter at 3 and do nothing, so only the last one
                // redraws.
                int index = ++searchTextBoxIndex;

                await Task.Delay(300);

                if (index == searchTextBoxIndex)
                {
                    updateStoreList();
                }
            }

            //==========================================================
            public void updateStoreList()
            {
                // Rebuilds the list filtered by the search text; the count reads "active / total",
                // so 10 stores with 2 deleted shows "8 / 10".
                ObservableCollection<Store> observableCollection = Store.getListAsObservable(searchTextBox.Text);

                this.storeListView.ItemsSource = observableCollection;
                this.storeCountTextBlock.Text = string.Format("{0} / {1}",
                    observableCollection.Count(i => !i.isDeleted), observableCollection.Count);
            }

            //==========================================================
            private void storeListViewContextMenu_Opened(object sender, RoutedEventArgs e)
            {
                // Menu items are fetched by position, so they must stay in the order Register,
                // Modify, Delete, DeleteCompletely in the XAML, or the casts and settings go to
                // the wrong items.
                int menuIndex = 0;
                ContextMenu contextMenu = (ContextMenu)sender;
                MenuItem storeListViewContextMenuRegister = (MenuItem)contextMenu.Items[menuIndex++];
                MenuItem storeListViewContextMenuModify = (MenuItem)contextMenu.Items[menuIndex++];
                MenuItem storeListViewContextMenuDelete = (MenuItem)contextMenu.Items[menuIndex++];
                MenuItem storeListViewContextMenuDeleteCompletely = (MenuItem)contextMenu.Items[menuIndex++];
                List<Store> stores = new List<Store>();

                foreach (Store store in this.storeListView.SelectedItems)
                {
                    stores.Add(store);
                }

                // Register and Delete follow App.managerTypeVisibility, Delete completely is shown
                // only to admins, and Modify is enabled only for exactly one selection.
                storeListViewContextMenuRegister.Visibility = App.managerTypeVisibility;
                storeListViewContextMenuModify.IsEnabled = (stores.Count == 1);
                storeListViewContextMenuDelete.IsEnabled = (stores.Count > 0);
                storeListViewContextMenuDelete.Visibility = App.managerTypeVisibility;
                storeListViewContextMenuDeleteCompletely.IsEnabled = (stores.Count > 0);
                storeListViewContextMenuDeleteCompletely.Visibility = App.isAdmin ? Visibility.Visible : Visibility.Collapsed;
            }

            //==========================================================
            private void storeListViewContextMenuRegister_Click(object sender, RoutedEventArgs e)
            {
                StoreRegisterWindow storeRegisterWindow = new StoreRegisterWindow();

                storeRegisterWindow.ShowDialog();
            }

            //==========================================================
            private void storeListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
            {
                if (this.storeListView.SelectedItems.Count == 0)
                {
                    return;
                }
                else if (this.storeListView.SelectedItems.Count > 1)
                {
                    wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.",
                        "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }

                Store store = this.storeListView.SelectedItem as Store;

                if (store == null)
                {
                    return;
                }

                // Queues the open on the dispatcher so it runs after the current click or
                // double-click handler returns. An already open StoreWindow for this store is
                // shown instead of creating a second one.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!store.live.showWindow("StoreWindow"))
                    {
                        store.live.setWindow("StoreWindow", new StoreWindow(){
                            _storeId = store._id
                        });
                    }
                }));
            }

            //==========================================================
            async private void storeListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
            {
                // Soft delete skips stores already marked deleted; if only deleted ones are
                // selected, nothing happens.
                List<Store> stores = new List<Store>();

                foreach (Store store in storeListView.SelectedItems)
                {
                    if (!store.isDeleted)
                    {
                        stores.Add(store);
                    }
                }

                if (stores.Count == 0)
                {
                    return;
                }

                if (wMessageBox.show(this, "선택된 매장들을 삭제하시겠습니까?",
                    "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                {
                    return;
                }

                // The manager password is asked only after the user confirms, and declining it
                // cancels the delete.
                if (!ManagerPasswordWindow.check(Window.GetWindow(this)))
                {
                    return;
                }

                try
                {
                    wHttpClientContext context = await wHttpClient.request("http", App.domainSet, "/Manager/StoreDelete", null,
                        new wHttpClientContext()
                        {
                            requestContent = "auth=" + App.auth + wCommon.arrayConcatenate(stores, null, i => "&_storeIds=" + i._id),
                            requestTimeout = 1 * 10000
                        });

                    // A non-OK status reports failure and returns without refreshing; an exception
                    // instead falls through to the refresh below.
                    if (context.responseStatusCode != HttpStatusCode.OK)
                    {
                        wMessageBox.show(this, string.Format("삭제를 실패하였습니다. ({0})", context.responseStatusCode),
                            "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                        return;
                    }
                }
                catch
                {
                }

                // Both lists are refreshed silently so the deleted stores and manager counts
                // update.
                refreshButton_Click(null, null);
                MainWindow.mainWindow.managerControl.refreshButton_Click(null, null);
            }

            //==========================================================
            async private void storeListViewContextMenuDeleteCompletely_Click(object sender, RoutedEventArgs e)
            {
                // The handler also refuses non-admins, not only the hidden menu item.
                if (!App.isAdmin)
                {
                    return;
                }

                // Unlike soft delete, this includes stores already marked deleted and asks for no
                // manager password.
                List<Store> stores = new List<Store>();

                foreach (Store store in storeListView.SelectedItems)
                {
                    stores.Add(store);
                }

                if (stores.Count == 0)
                {
                    return;
                }

                if (wMessageBox.show(this, "선택된 매장들을 완전히 삭제하시겠습니까?",
                    "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    wHttpClientContext context = await wHttpClient.request("http", App.domainSet, "/Manager/StoreDeleteCompletely", null,
                        new wHttpClientContext()
                        {
                            requestContent = "auth=" + App.auth + wCommon.arrayConcatenate(stores, null, i => "&_storeIds=" + i._id),
                            requestTimeout = 1 * 10000
                        });

                    if (context.responseStatusCode != HttpStatusCode.OK)
                    {
                        wMessageBox.show(this, string.Format("삭제를 실패하였습니다. ({0})", context.responseStatusCode),
                            "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                        return;
                    }
                }
                catch
                {
                }

                refreshButton_Click(null, null);
                MainWindow.mainWindow.managerControl.refreshButton_Click(null, null);
            }

            //==========================================================
            private void storeListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // Double-click reuses the modify path; that handler never reads its arguments, so
                // null is fine.
                this.storeListViewContextMenuModify_Click(null, null);
            }
        }
    }
}
