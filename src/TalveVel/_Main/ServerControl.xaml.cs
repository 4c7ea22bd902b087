/*
 * Shows a searchable, sortable list of servers and runs actions on the selected ones. Typing in
 * the search box is debounced by a counter and a 300 ms delay, and then the list is rebuilt from
 * Store for the current text. Column visibility comes from App.setting flags, and a hidden column
 * gets zero width. When the context menu opens, each item is enabled or shown based on how many
 * servers are selected and on App flags. The click handlers then either send commands through
 * App.wmscManager or open per-store windows through store.live, which reuses a window already
 * registered under the same key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObvaZa;
using norveRio;

namespace TalveVel._Main {
    /// <summary>
    /// ServerControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServerControl : UserControl {
        /// <summary>
        /// Built in the constructor with NaN and null, and called by updateColumns after widths
        /// change. It must exist before the first updateColumns call.
        /// </summary>
        public wListViewColumnResizer serverListViewColumnResizer;
        /// <summary>
        /// Each Sort pairs a key with its default direction. Text keys start ascending; counts,
        /// ratios and version start descending. Several keys, such as storeName, name and
        /// openedIpEndPointStr, are also Server members read by the handlers below.
        /// </summary>
        public wListViewColumnSorter serverListViewColumnSorter;
        /// <summary>
        /// Generation counter for the search debounce. Every text change takes the next value, and
        /// only the handler whose value is still current after the delay refreshes the list.
        /// </summary>
        private int searchTextBoxIndex;

        /// <summary>
        /// InitializeComponent has to run first because serverListView comes from the XAML. The
        /// sorter and resizer are then built before updateColumns, which uses the resizer.
        /// </summary>
        public ServerControl() {
            this.InitializeComponent();

            this.serverListViewColumnSorter = new wListViewColumnSorter(this.serverListView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort[] {
                new wListViewColumnSorter.Sort("managerNameIdStr", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("storeName", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("name", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("typeStr", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("openedIpEndPointStr", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("bindIpStr", ListSortDirection.Ascending),
                new wListViewColumnSorter.Sort("version", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("clientOnlineCount", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("dumpFileCount", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("writebackDiskUsedRatio", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("cpuMaxTemp", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("usedPhysicalMemoryRatio", ListSortDirection.Descending),
                new wListViewColumnSorter.Sort("nicHasLowSpeed", ListSortDirection.Descending),
            });
            // Created after the sorter and before updateColumns, because updateColumns ends by
            // calling resize on this instance.
            this.serverListViewColumnResizer = new wListViewColumnResizer(this.serverListView, Double.NaN, null);

            this.updateColumns();
        }

        /// <summary>
        /// Forwards the click with its sender and arguments to the store control on the main
        /// window, so both refresh buttons behave the same.
        /// </summary>
        private void refreshButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.mainWindow.storeControl.refreshButton_Click(sender, e);
        }

        /// <summary>
        /// Column widths are re-applied only when the dialog returns true. A false or null result
        /// (for example, a closed window) leaves the current widths untouched.
        /// </summary>
        private void columnButton_Click(object sender, RoutedEventArgs e) {
            if(new ColumnWindow() {
                Owner = Window.GetWindow(this),
            }.ShowDialog() != true) {
                return;
            }

            this.updateColumns();
        }

        /// <summary>
        /// Assigns widths by position, so the order of these 16 lines must match the GridView
        /// columns in the XAML. Hidden columns are set to width 0 instead of being removed, which
        /// keeps every index stable. For example, column_cpu is the 13th line (index 12), so with
        /// the flag on that column gets 180 and with it off 0.
        /// </summary>
        private void updateColumns() {
            int i = 0;
            var columns = (this.serverListView.View as GridView)?.Columns;
            columns[i++].Width = App.setting.column_isOnline ? 32 : 0;
            columns[i++].Width = App.setting.column_managerNameId ? 200 : 0;
            columns[i++].Width = App.setting.column_storeName ? 180 : 0;
            columns[i++].Width = App.setting.column_serverName ? 120 : 0;
            columns[i++].Width = App.setting.column_serverType ? 80 : 0;
            columns[i++].Width = App.setting.column_openedIpEndPoint ? 140 : 0;
            columns[i++].Width = App.setting.column_remoteControl ? 60 : 0;
            columns[i++].Width = App.setting.column_windowsVersion ? 80 : 0;
            columns[i++].Width = App.setting.column_serverVersion ? 45 : 0;
            columns[i++].Width = App.setting.column_clientOnlineCount ? 80 : 0;
            columns[i++].Width = App.setting.column_dumpFileCount ? 40 : 0;
            columns[i++].Width = App.setting.column_writebackDiskFreeSize ? 100 : 0;
            columns[i++].Width = App.setting.column_cpu ? 180 : 0;
            columns[i++].Width = App.setting.column_memory ? 100 : 0;
            columns[i++].Width = App.setting.column_network ? 70 : 0;
            columns[i++].Width = App.setting.column_diskStatus ? 280 : 0;

            // Runs after all widths are set, so the resizer sees the final visible layout.
            this.serverListViewColumnResizer.resize(null, null);
        }

        /// <summary>
        /// Debounce example: typing "a" then "b" within 300 ms gives indexes 1 and 2. When the
        /// first handler wakes, it sees 2 and returns; only the second rebuilds the list. The await
        /// resumes on the WPF UI thread, so the counter is read and written on that one thread.
        /// </summary>
        private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            int index = ++this.searchTextBoxIndex;

            await Task.Delay(300);

            if(index != this.searchTextBoxIndex) {
                return;
            }

            this.updateServerList();
        }

        /// <summary>
        /// Replaces ItemsSource with a fresh collection filtered by the current search text,
        /// instead of editing the existing one. It is public and is also the handler's last step
        /// after the debounce.
        /// </summary>
        public void updateServerList() {
            this.serverListView.ItemsSource = ObvaZa.Store.getServerListAsObservable(this.searchTextBox.Text);
        }

        /// <summary>
        /// Any selection change counts as user activity on the main window.
        /// </summary>
        private void serverListView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            MainWindow.mainWindow.updateLastActionTime();
        }

        /// <summary>
        /// Menu items are fetched by position, so this order must match the XAML. The two bare i++
        /// steps skip the entries at positions 1 and 4, which are not read as MenuItem. Adding or
        /// moving an entry requires updating these indexes, or a cast will fail.
        /// </summary>
        private void serverListViewContextMenu_Opened(object sender, RoutedEventArgs e) {
            int i = 0;
            var contextMenu = (ContextMenu)sender;
            var serverListViewContextMenuStoreModify = (MenuItem)contextMenu.Items[i++];
            i++;
            var serverListViewContextMenuUpdate = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuRestart = (MenuItem)contextMenu.Items[i++];
            i++;
            var serverListViewContextMenuCleanUpWriteback = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuProcessList = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuDumpFiles = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuDeleteDumpFiles = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuPing = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuLog = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuRdpRemote1 = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuRdpRemote2 = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuVncRemote1 = (MenuItem)contextMenu.Items[i++];
            var serverListViewContextMenuVncRemote2 = (MenuItem)contextMenu.Items[i++];

            // Copies the selection into a list so the counts below are taken from one snapshot.
            var servers = new List<Server>();
            foreach(Server server in this.serverListView.SelectedItems) {
                servers.Add(server);
            }

            // Batch actions (update, restart, writeback cleanup, dump listing and deletion) need
            // at least one selected server. Process list, ping, log and the four remote items need
            // exactly one. Store modify stays visible in every case. Dump items show only for
            // App.isAdmin, and the other restricted items follow App.managerTypeVisibility.
            serverListViewContextMenuStoreModify.IsEnabled = this.serverListView.SelectedItems.Count > 0;
            serverListViewContextMenuUpdate.IsEnabled = servers.Count > 0;
            serverListViewContextMenuUpdate.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRestart.IsEnabled = servers.Count > 0;
            serverListViewContextMenuCleanUpWriteback.IsEnabled = servers.Count > 0;
            serverListViewContextMenuProcessList.IsEnabled = servers.Count == 1;
            serverListViewContextMenuProcessList.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuDumpFiles.IsEnabled = servers.Count > 0;
            serverListViewContextMenuDumpFiles.Visibility = App.isAdmin ? Visibility.Visible : Visibility.Collapsed;
            serverListViewContextMenuDeleteDumpFiles.IsEnabled = servers.Count > 0;
            serverListViewContextMenuDeleteDumpFiles.Visibility = App.isAdmin ? Visibility.Visible : Visibility.Collapsed;
            serverListViewContextMenuPing.IsEnabled = servers.Count == 1;
            serverListViewContextMenuLog.IsEnabled = servers.Count == 1;
            serverListViewContextMenuLog.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRdpRemote1.IsEnabled = servers.Count == 1;
            serverListViewContextMenuRdpRemote1.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRdpRemote2.IsEnabled = servers.Count == 1;
            serverListViewContextMenuRdpRemote2.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuVncRemote1.IsEnabled = servers.Count == 1;
            serverListViewContextMenuVncRemote1.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuVncRemote2.IsEnabled = servers.Count == 1;
            serverListViewContextMenuVncRemote2.Visibility = App.managerTypeVisibility;

            MainWindow.mainWindow.updateLastActionTime();
        }

        /// <summary>
        /// Works on exactly one selection and returns silently when nothing is selected. With more
        /// than one, it shows a notice and stops.
        /// </summary>
        private void serverListViewContextMenuStoreModify_Click(object sender, RoutedEventArgs e) {
            if(this.serverListView.SelectedItems.Count == 0) {
                return;
            }

            if(this.serverListView.SelectedItems.Count > 1) {
                wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.", "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            ObvaZa.Store store = (this.serverListView.SelectedItem as Server)?.store;
            if(store == null) {
                return;
            }
            // Opening the window is queued on the dispatcher, so it runs after the current click
            // or double-click has finished. showWindow returning false means no StoreWindow is
            // registered for this store yet, so a new one is created and registered. Each store
            // therefore has at most one StoreWindow.
            _ = this.Dispatcher.BeginInvoke(new Action(() => {
                if(store.live.showWindow("StoreWindow") == false) {
                    store.live.setWindow("StoreWindow", new _Store.StoreWindow() {
                        _storeId = store._id,
                    });
                }
            }));

            MainWindow.mainWindow.updateLastActionTime();
        }

        /// <summary>
        /// Skips servers whose store has a Long client license that is a year or more past its
        /// registration. registerDate is read as UTC ticks and converted to local time. For
        /// example, a store registered 13 months ago expired a month ago and is left out. If every
        /// selected server is skipped, the method returns without asking.
        /// </summary>
        private void serverListViewContextMenuUpdate_Click(object sender, RoutedEventArgs e) {
            var servers = new List<Server>();
            DateTime now = DateTime.Now;
            foreach(Server server in this.serverListView.SelectedItems) {
                if(server.store.clientLicenseType == ClientLicenseType.Long) {
                    DateTime expireDate = new DateTime(server.store.registerDate, DateTimeKind.Utc).ToLocalTime().AddYears(1);
                    if(now >= expireDate) {
                        continue;
                    }
                }

                servers.Add(server);
            }
            if(servers.Count == 0) {
                return;
            }

            if(wMessageBox.show(this, "선택한 서버들을 업데이트 하시겠습니까?", "서버 업데이트 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
                return;
            }

            // Shift is read through WinForms after the confirmation dialog closes, and the same
            // flag is passed to every send call.
            bool isShiftPressed = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != System.Windows.Forms.Keys.None;
            foreach(Server server in servers) {
                App.wmscManager.sendUpdateToServer(server.store.groupId, server.socketId, isShiftPressed);
            }
        }

        /// <summary>
        /// Sends one restart per selected server after a single confirmation. Each target is
        /// addressed by its store's groupId and its own socketId.
        /// </summary>
        private void serverListViewContextMenuRestart_Click(object sender, RoutedEventArgs e) {
            var servers = new List<Server>();
            foreach(Server server in this.serverListView.SelectedItems) {
                servers.Add(server);
            }
            if(servers.Count == 0) {
                return;
            }

            if(wMessageBox.show(this, "선택한 서버들을 재실행 하시겠습니까?", "서버 재실행 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
                return;
            }

            foreach(Server server in servers) {
                App.wmscManager.sendRestartToServer(server.store.groupId, server.socketId);
            }
        }

        /// <summary>
        /// Same flow as restart: collect the selection, confirm once, then send one request per
        /// server.
        /// </summary>
        private void serverListViewContextMenuCleanUpWriteback_Click(object sender, RoutedEventArgs e) {
            var servers = new List<Server>();
            foreach(Server server in this.serverListView.SelectedItems) {
                servers.Add(server);
            }
            if(servers.Count == 0) {
                return;
            }

            if(wMessageBox.show(this, "선택한 서버들을 라이트백을 정리하시겠습니까?\r\n\r\n오프라인 상태인 클라이언트들의 라이트백 파일들만 삭제가 됩니다.", "서버 라이트백 정리 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
                return;
            }

            foreach(Server server in servers) {
                App.wmscManager.sendCleanUpWritebackToServer(server.store.groupId, server.socketId);
            }
        }

        /// <summary>
        /// Uses SelectedItem, the first selected server. The window key includes socketId, so each
        /// server gets its own process list window within its store.
        /// </summary>
        private void serverListViewContextMenuProcessList_Click(object sender, RoutedEventArgs e) {
            Server _server = this.serverListView.SelectedItem as Server;
            if(_server == null) {
                return;
            }

            _ = this.Dispatcher.BeginInvoke((Action)(() => {
                if(_server.store.live.showWindow($"ProcessListWindow_{_server.socketId}") == false) {
                    _server.store.live.setWindow($"ProcessListWindow_{_server.socketId}", new _Store.ProcessListWindow() {
                        server = _server,
                        socketId = _server.socketId,
                        store = _server.store,
                    });
                }
            }));
        }

        /// <summary>
        /// Although the menu item is enabled for several selections, only the first selected server
        /// gets a window. The window is keyed per socketId, as with the process list.
        /// </summary>
        private void serverListViewContextMenuDumpFiles_Click(object sender, RoutedEventArgs e) {
            Server _server = this.serverListView.SelectedItem as Server;
            if(_server == null) {
                return;
            }

            _ = this.Dispatcher.BeginInvoke((Action)(() => {
                if(_server.store.live.showWindow($"DumpWindow_{_server.socketId}") == false) {
                    _server.store.live.setWindow($"DumpWindow_{_server.socketId}", new _Store.DumpWindow() {
                        server = _server,
                        socketId = _server.socketId,
                        store = _server.store,
                    });
                }
            }));
        }

        /// <summary>
        /// Asks for one confirmation, then sends a delete request to each selected server.
        /// </summary>
        private void serverListViewContextMenuDeleteDumpFiles_Click(object sender, RoutedEventArgs e) {
            var servers = new List<Server>();
            foreach(Server server in this.serverListView.SelectedItems) {
                servers.Add(server);
            }
            if(servers.Count == 0) {
                return;
            }

            if(wMessageBox.show(this, "선택한 서버들의 덤프 파일들을 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
                return;
            }

            foreach(Server server in servers) {
                App.wmscManager.sendDumpFilesDeleteRequest(server.store.groupId, server.socketId);
            }
        }

        /// <summary>
        /// Prefers the opened endpoint's address and falls back to the bind address; a server with
        /// neither is skipped. Each ping runs continuously with -t in its own process. Dispose only
        /// releases this program's handle to it, and any failure to start it is ignored.
        /// </summary>
        private void serverListViewContextMenuPing_Click(object sender, RoutedEventArgs e) {
            foreach(Server server in this.serverListView.SelectedItems) {
                IPAddress address = server.openedIpEndPoint?.Address ?? server.bindIpAddress;
                if(address != null) {
                    try {
                        Process.Start("ping.exe", $"{address} -t").Dispose();
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Opens or brings forward the per-server log window, keyed by socketId within the store.
        /// </summary>
        private void serverListViewContextMenuLog_Click(object sender, RoutedEventArgs e) {
            Server _server = this.serverListView.SelectedItem as Server;
            if(_server == null) {
                return;
            }

            _ = this.Dispatcher.BeginInvoke((Action)(() => {
                if(_server.store.live.showWindow($"LogWindow_{_server.socketId}") == false) {
                    _server.store.live.setWindow($"LogWindow_{_server.socketId}", new _Store.LogWindow() {
                        server = _server,
                        socketId = _server.socketId,
                        store = _server.store,
                    });
                }
            }));
        }

        /// <summary>
        /// The sender can be a context-menu item, in which case the server comes from the list view
        /// the menu is placed on, or a ListViewItem, in which case it comes from that item's
        /// DataContext. Any other sender leaves the server null and the method does nothing.
        /// </summary>
        private void serverListViewContextMenuRdpRemote1_Click(object sender, RoutedEventArgs e) {
            Server server = null;
            if(sender is MenuItem) {
                server = (((sender as MenuItem).Parent as ContextMenu).PlacementTarget as ListView).SelectedItem as Server;
            } else if(sender is ListViewItem) {
                server = (sender as ListViewItem).DataContext as Server;
            }
            if(server == null) {
                return;
            }

            // Passes only the bare address, which is null when there is no opened endpoint, with
            // the port given separately. It passes false and no group or socket.
            App.remoteRdp(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPoint?.Address.ToString(), server.rdpPort, false, null, null);
        }

        private void serverListViewContextMenuRdpRemote2_Click(object sender, RoutedEventArgs e) {
            Server server = null;
            if(sender is MenuItem) {
                server = (((sender as MenuItem).Parent as ContextMenu).PlacementTarget as ListView).SelectedItem as Server;
            } else if(sender is ListViewItem) {
                server = (sender as ListViewItem).DataContext as Server;
            }
            if(server == null) {
                return;
            }

            // Unlike the first RDP item, this passes the endpoint string and true, plus the
            // groupId and socketId that identify the server.
            App.remoteRdp(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPointStr, server.rdpPort, true, server.store.groupId, server.socketId);
        }

        /// <summary>
        /// Resolves the server the same way as the RDP handlers, then connects with the VNC port
        /// and password.
        /// </summary>
        private void serverListViewContextMenuVncRemote1_Click(object sender, RoutedEventArgs e) {
            Server server = null;
            if(sender is MenuItem) {
                server = (((sender as MenuItem).Parent as ContextMenu).PlacementTarget as ListView).SelectedItem as Server;
            } else if(sender is ListViewItem) {
                server = (sender as ListViewItem).DataContext as Server;
            }
            if(server == null) {
                return;
            }

            // Bare address with the flag false and no group or socket, matching the first RDP
            // variant.
            App.remoteVnc(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPoint?.Address.ToString(), server.vncPort, server.vncPassword, false, null, null);
        }

        private void serverListViewContextMenuVncRemote2_Click(object sender, RoutedEventArgs e) {
            Server server = null;
            if(sender is MenuItem) {
                server = (((sender as MenuItem).Parent as ContextMenu).PlacementTarget as ListView).SelectedItem as Server;
            } else if(sender is ListViewItem) {
                server = (sender as ListViewItem).DataContext as Server;
            }
            if(server == null) {
                return;
            }

            // Endpoint string with the flag true and the server's groupId and socketId, matching
            // the second RDP variant.
            App.remoteVnc(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPointStr, server.vncPort, server.vncPassword, true, server.store.groupId, server.socketId);
        }

        /// <summary>
        /// Reuses the store modify handler with null arguments. That handler reads only the list
        /// view's selection, so double-clicking opens the store window of the selected server.
        /// </summary>
        private void serverListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.serverListViewContextMenuStoreModify_Click(null, null);
        }
    }
}
