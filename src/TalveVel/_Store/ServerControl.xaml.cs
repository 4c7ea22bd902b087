/*
 * Shows the servers and disks of the Store set as this control's DataContext and turns
 * context-menu clicks and double-clicks into dialogs, HTTP requests to /Manager endpoints on
 * App.domainSet, and messages sent through App.wmscManager. Each Opened handler enables or hides
 * menu items by selection count, App.managerType and App.isAdmin, and each click handler checks
 * the selection again. Handlers that change stored settings follow one order: confirm, disable the
 * list, await the request, ask App.wmscManager to reload the store group's settings, refresh the
 * hosting StoreWindow, then re-enable the list. Per-server tool windows are kept in the store's
 * live object under a key made of the window kind and the server's socket id.
 */
using ObvaZa;
using TalveVel._Main;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace TalveVel._Store
{
    public partial class ServerControl : UserControl
    {
        /// <summary>
        /// InitializeComponent has to run first, because it creates serverListView and diskListView
        /// from the XAML, and both are passed on to a norveRio.wListViewColumnResizer.
        /// </summary>
        public ServerControl()
        {
            InitializeComponent();

            // The resizer instances are not stored in any field of this control.
            new norveRio.wListViewColumnResizer(serverListView);
            new norveRio.wListViewColumnResizer(diskListView);
        }

        /// <summary>
        /// Rebinds both lists whenever the DataContext changes. If the new DataContext is not a
        /// Store, the method returns early and the previous bindings stay. The empty-list message
        /// appears only when the bound collection has no items: 0 servers makes
        /// serverMessageTextBlock Visible, and 3 servers hides it.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Store s = DataContext as Store;
            if (s == null) return;

            serverListView.ItemsSource = s?.servers;
            serverMessageTextBlock.Visibility = (s == null || s.servers.Count > 0) ? Visibility.Hidden : Visibility.Visible;

            // Disks are listed only in the Normal manager type. In any other type the disk
            // heading, list and message are Collapsed, so they take no layout space.
            if (App.managerType == ManagerType.Normal)
            {
                diskListView.ItemsSource = s?.disks;
                diskMessageTextBlock.Visibility = (s == null || s.disks.Count > 0) ? Visibility.Hidden : Visibility.Visible;
            }
            else
            {
                diskTextBlock.Visibility = Visibility.Collapsed;
                diskListView.Visibility = Visibility.Collapsed;
                diskMessageTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Menu items are taken by position, so the XAML menu must keep exactly this order of 17
        /// entries. If an item is inserted or moved, an `as` cast returns null or the wrong
        /// control, and the property assignments below then throw or affect the wrong item.
        /// </summary>
        private void serverListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int idx = 0;
            ContextMenu cm = sender as ContextMenu;
            MenuItem serverListViewContextMenuAdd = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuModify = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuDelete = cm.Items[idx++] as MenuItem;
            Separator serverListViewContextMenuSeparator1 = cm.Items[idx++] as Separator;
            MenuItem serverListViewContextMenuUpdate = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuRestart = cm.Items[idx++] as MenuItem;
            Separator serverListViewContextMenuSeparator2 = cm.Items[idx++] as Separator;
            MenuItem serverListViewContextMenuCleanUpWriteback = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuProcessList = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuDumpFiles = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuDeleteDumpFiles = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuPing = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuLog = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuRdpRemote1 = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuRdpRemote2 = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuVncRemote1 = cm.Items[idx++] as MenuItem;
            MenuItem serverListViewContextMenuVncRemote2 = cm.Items[idx++] as MenuItem;

            // Copies the selection so the count can be tested. Modify, Delete, Update, Restart,
            // CleanUpWriteback and both dump items need one or more servers. ProcessList, Ping,
            // Log and the four remote items need exactly one. With two servers selected, for
            // example, Ping is disabled.
            List<Server> list = new List<Server>();
            foreach (Server i in serverListView.SelectedItems) list.Add(i);

            // Items whose Visibility follows App.managerTypeVisibility appear only where the
            // manager type allows them. Restart, CleanUpWriteback, Ping and the second separator
            // keep the visibility set in the XAML.
            serverListViewContextMenuAdd.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuModify.IsEnabled = (list.Count > 0);
            serverListViewContextMenuModify.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuDelete.IsEnabled = (list.Count > 0);
            serverListViewContextMenuDelete.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuSeparator1.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuUpdate.IsEnabled = (list.Count > 0);
            serverListViewContextMenuUpdate.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRestart.IsEnabled = (list.Count > 0);
            serverListViewContextMenuCleanUpWriteback.IsEnabled = (list.Count > 0);
            serverListViewContextMenuProcessList.IsEnabled = (list.Count == 1);
            serverListViewContextMenuProcessList.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuDumpFiles.IsEnabled = (list.Count > 0);
            // The dump items depend only on App.isAdmin, not on the manager type.
            serverListViewContextMenuDumpFiles.Visibility = (App.isAdmin ? Visibility.Visible : Visibility.Collapsed);
            serverListViewContextMenuDeleteDumpFiles.IsEnabled = (list.Count > 0);
            serverListViewContextMenuDeleteDumpFiles.Visibility = (App.isAdmin ? Visibility.Visible : Visibility.Collapsed);
            serverListViewContextMenuPing.IsEnabled = (list.Count == 1);
            serverListViewContextMenuLog.IsEnabled = (list.Count == 1);
            serverListViewContextMenuLog.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRdpRemote1.IsEnabled = (list.Count == 1);
            serverListViewContextMenuRdpRemote1.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuRdpRemote2.IsEnabled = (list.Count == 1);
            serverListViewContextMenuRdpRemote2.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuVncRemote1.IsEnabled = (list.Count == 1);
            serverListViewContextMenuVncRemote1.Visibility = App.managerTypeVisibility;
            serverListViewContextMenuVncRemote2.IsEnabled = (list.Count == 1);
            serverListViewContextMenuVncRemote2.Visibility = App.managerTypeVisibility;
        }

        /// <summary>
        /// Opens ServerWindow in Add mode for the current store id. This handler sends no server
        /// data itself and only refreshes after the dialog reports success.
        /// </summary>
        private void serverListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            Store s = DataContext as Store;
            if (s == null) return;

            ServerWindow window = new ServerWindow();
            window.Owner = Window.GetWindow(this);
            window._storeId = s._id;
            window.type = ServerWindow.Type.Add;
            window.ShowDialog();

            // A DialogResult of false or null, as when the dialog is cancelled or closed, skips
            // every refresh step.
            if (window.DialogResult != true) return;

            // The refresh order is: a settings reload for the store's group, then the owning
            // StoreWindow, then the main window's store list. The cast requires this control to be
            // hosted in a StoreWindow.
            App.wmscManager.sendReloadSettingsRequest(s.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }

        /// <summary>
        /// Edits one server at a time. An empty selection returns without a message, and a
        /// multi-selection shows a notice and returns. serverListView_MouseDoubleClick also calls
        /// this method with null arguments, which it never reads.
        /// </summary>
        private void serverListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
        {
            Store s = DataContext as Store;
            if (s == null) return;

            if (serverListView.SelectedItems.Count == 0) return;
            if (serverListView.SelectedItems.Count > 1)
            {
                norveRio.wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.", "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return;
            }

            Server v = serverListView.SelectedItem as Server;
            if (v == null) return;
            // Confirms the selected server is still in the current store's list. If it is not, the
            // method returns without opening the dialog.
            if (s.servers.IndexOf(v) == -1) return;

            ServerWindow window = new ServerWindow();
            window.Owner = Window.GetWindow(this);
            window.server = v;
            window._storeId = s._id;
            window.type = ServerWindow.Type.Modify;
            window.ShowDialog();

            if (window.DialogResult != true) return;

            App.wmscManager.sendReloadSettingsRequest(s.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }

        /// <summary>
        /// Sends every selected server id to /Manager/ServerDelete in one form-encoded body built
        /// from auth, the socket id as hex, and the store id. The lambda passed to
        /// norveRio.wCommon.arrayConcatenate adds one &amp;_serverIds= pair per server.
        /// </summary>
        private async void serverListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            Store s = DataContext as Store;
            if (s == null) return;

            List<Server> list = new List<Server>();
            foreach (Server i in serverListView.SelectedItems) list.Add(i);
            if (list.Count == 0) return;

            if (norveRio.wMessageBox.show(this, "선택된 서버들을 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            try
            {
                // Keeps the list disabled while the request is awaited, so no other menu action
                // can start on it. The list is re-enabled only after the refresh steps below.
                serverListView.IsEnabled = false;

                norveRio.wHttpClientContext c = await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/ServerDelete", null, new norveRio.wHttpClientContext()
                {
                    requestContent = $"auth={App.auth}&socketId={App.wmscManager?.getSocketIdAsHexString()}&_storeId={s._id}" + norveRio.wCommon.arrayConcatenate<Server>(list, null, (i) => $"&_serverIds={i._id}"),
                    requestTimeout = 10000,
                });
                // A non-OK status is reported with its code. An exception from the request is
                // caught and ignored, and in either case execution goes on to the reload and
                // refresh.
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"삭제를 실패하였습니다. ({c.responseStatusCode})", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
            }
            catch { }

            // These steps run whether or not the delete succeeded, so the views show the server's
            // actual stored state.
            App.wmscManager.sendReloadSettingsRequest(s.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
            MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);

            serverListView.IsEnabled = true;
        }

        /// <summary>
        /// Builds the update list but skips servers whose store has a Long client license that is
        /// one year or more past its registration. registerDate is read as UTC ticks and converted
        /// to local time before one year is added. A store registered 13 months ago is skipped, and
        /// one registered 11 months ago is kept.
        /// </summary>
        private void serverListViewContextMenuUpdate_Click(object sender, RoutedEventArgs e)
        {
            List<Server> list = new List<Server>();
            DateTime currentTime = DateTime.Now;
            foreach (Server i in serverListView.SelectedItems)
            {
                if (i.store.clientLicenseType == ClientLicenseType.Long)
                {
                    DateTime registerDate = new DateTime(i.store.registerDate, DateTimeKind.Utc).ToLocalTime();
                    DateTime validDate = registerDate.AddYears(1);
                    if (currentTime >= validDate) continue;
                }
                list.Add(i);
            }
            // If every selected server was skipped, the method returns before any confirmation is
            // shown.
            if (list.Count == 0) return;

            if (norveRio.wMessageBox.show(this, "선택한 서버들을 업데이트 하시겠습니까?", "서버 업데이트 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            // Reads the Shift key state through the Windows Forms ModifierKeys after the
            // confirmation closes. Holding Shift while choosing Yes passes true to
            // sendUpdateToServer for every server.
            bool shiftKey = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
            // Sends one message per server, addressed by the store's group id and the server's
            // socket id.
            foreach (Server i in list) App.wmscManager.sendUpdateToServer(i.store.groupId, i.socketId, shiftKey);
        }

        /// <summary>
        /// Asks for confirmation, then sends one restart message per selected server through
        /// App.wmscManager.
        /// </summary>
        private void serverListViewContextMenuRestart_Click(object sender, RoutedEventArgs e)
        {
            List<Server> list = new List<Server>();
            foreach (Server i in serverListView.SelectedItems) list.Add(i);
            if (list.Count == 0) return;

            if (norveRio.wMessageBox.show(this, "선택한 서버들을 재실행 하시겠습니까?", "서버 재실행 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            foreach (Server i in list) App.wmscManager.sendRestartToServer(i.store.groupId, i.socketId);
        }

        /// <summary>
        /// Asks for confirmation, then sends one writeback clean-up message per selected server.
        /// </summary>
        private void serverListViewContextMenuCleanUpWriteback_Click(object sender, RoutedEventArgs e)
        {
            List<Server> list = new List<Server>();
            foreach (Server i in serverListView.SelectedItems) list.Add(i);
            if (list.Count == 0) return;

            if (norveRio.wMessageBox.show(this, "선택한 서버들을 라이트백을 정리하시겠습니까?\r\n\r\n오프라인 상태인 클라이언트들의 라이트백 파일들만 삭제가 됩니다.", "서버 라이트백 정리 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            foreach (Server i in list) App.wmscManager.sendCleanUpWritebackToServer(i.store.groupId, i.socketId);
        }

        /// <summary>
        /// Opens the process list window for the first selected server.
        /// </summary>
        private void serverListViewContextMenuProcessList_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            // The window work is queued on the Dispatcher, so it runs after this click handler has
            // returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // If showWindow returns true for the key "ProcessListWindow_" plus the socket id,
                // nothing more is done. Otherwise a new ProcessListWindow is registered under that
                // same key.
                if (server.store.live.showWindow($"ProcessListWindow_{server.socketId}")) return;

                server.store.live.setWindow($"ProcessListWindow_{server.socketId}", new ProcessListWindow()
                {
                    server = server,
                    socketId = server.socketId,
                    store = server.store,
                }, true, false);
            }));
        }

        /// <summary>
        /// Opens the dump window for the first selected server in the same deferred way, under the
        /// key "DumpWindow_" plus the socket id.
        /// </summary>
        private void serverListViewContextMenuDumpFiles_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (server.store.live.showWindow($"DumpWindow_{server.socketId}")) return;

                server.store.live.setWindow($"DumpWindow_{server.socketId}", new DumpWindow()
                {
                    server = server,
                    socketId = server.socketId,
                    store = server.store,
                }, true, false);
            }));
        }

        /// <summary>
        /// Asks for confirmation, then sends one dump-file delete request per selected server to
        /// its group and socket id.
        /// </summary>
        private void serverListViewContextMenuDeleteDumpFiles_Click(object sender, RoutedEventArgs e)
        {
            List<Server> list = new List<Server>();
            foreach (Server i in serverListView.SelectedItems) list.Add(i);
            if (list.Count == 0) return;

            if (norveRio.wMessageBox.show(this, $"선택한 서버들의 덤프 파일들을 삭제하시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            foreach (Server i in list) App.wmscManager.sendDumpFilesDeleteRequest(i.store.groupId, i.socketId);
        }

        /// <summary>
        /// Handles every selected server, although the menu enables Ping only when exactly one is
        /// selected.
        /// </summary>
        private void serverListViewContextMenuPing_Click(object sender, RoutedEventArgs e)
        {
            foreach (Server i in serverListView.SelectedItems)
            {
                // Uses the address of openedIpEndPoint when it is set and otherwise falls back to
                // bindIpAddress. A server with neither is skipped.
                IPAddress ipAddress = i.openedIpEndPoint?.Address ?? i.bindIpAddress;
                if (ipAddress == null) continue;

                try
                {
                    // Starts ping.exe with -t in its own process, which keeps pinging until it is
                    // stopped. Dispose releases only this side's Process object, and the started
                    // ping keeps running. A failure to start is ignored, and the loop moves on to
                    // the next server.
                    Process.Start("ping.exe", $"{ipAddress} -t").Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens or reuses the log window for the first selected server, under the key "LogWindow_"
        /// plus the socket id.
        /// </summary>
        private void serverListViewContextMenuLog_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (server.store.live.showWindow($"LogWindow_{server.socketId}")) return;

                server.store.live.setWindow($"LogWindow_{server.socketId}", new LogWindow()
                {
                    server = server,
                    socketId = server.socketId,
                    store = server.store,
                }, true, false);
            }));
        }

        /// <summary>
        /// Connects by RDP to the address of openedIpEndPoint, or null when it is not set, on the
        /// server's rdpPort. This variant passes false and no group or socket id.
        /// </summary>
        private void serverListViewContextMenuRdpRemote1_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            App.remoteRdp(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPoint?.Address.ToString(), server.rdpPort, false, null, null);
        }

        /// <summary>
        /// This RDP variant passes openedIpEndPointStr, the flag true, and the store's group id and
        /// the server's socket id.
        /// </summary>
        private void serverListViewContextMenuRdpRemote2_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            App.remoteRdp(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPointStr, server.rdpPort, true, server.store.groupId, server.socketId);
        }

        /// <summary>
        /// Connects by VNC to the address of openedIpEndPoint with the server's vncPort and
        /// vncPassword. This variant passes false and no group or socket id.
        /// </summary>
        private void serverListViewContextMenuVncRemote1_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            App.remoteVnc(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPoint?.Address.ToString(), server.vncPort, server.vncPassword, false, null, null);
        }

        /// <summary>
        /// This VNC variant passes openedIpEndPointStr, the flag true, and the group and socket
        /// ids, as the second RDP variant does.
        /// </summary>
        private void serverListViewContextMenuVncRemote2_Click(object sender, RoutedEventArgs e)
        {
            Server server = serverListView.SelectedItem as Server;
            if (server == null) return;

            App.remoteVnc(Window.GetWindow(this), server.storeName, server.name, server.openedIpEndPointStr, server.vncPort, server.vncPassword, true, server.store.groupId, server.socketId);
        }

        /// <summary>
        /// Double-clicking opens the modify flow, but only in the Normal manager type.
        /// </summary>
        private void serverListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (App.managerType != ManagerType.Normal) return;

            serverListViewContextMenuModify_Click(null, null);
        }

        /// <summary>
        /// Outside the Normal manager type the disk menu closes as soon as it opens. Otherwise its
        /// 10 items are taken by position, so the XAML order must match this sequence.
        /// </summary>
        private void diskListViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = (ContextMenu)sender;
            if (App.managerType != ManagerType.Normal) { cm.IsOpen = false; return; }

            int idx = 0;
            MenuItem diskListViewContextMenuAdd = cm.Items[idx++] as MenuItem;
            MenuItem diskListViewContextMenuModify = cm.Items[idx++] as MenuItem;
            MenuItem diskListViewContextMenuDelete = cm.Items[idx++] as MenuItem;
            Separator diskListViewContextMenuSeparator1 = cm.Items[idx++] as Separator;
            MenuItem diskListViewContextMenuCreateChildDisk = cm.Items[idx++] as MenuItem;
            MenuItem diskListViewContextMenuMergeChildDisk = cm.Items[idx++] as MenuItem;
            MenuItem diskListViewContextMenuRecreateDisk = cm.Items[idx++] as MenuItem;
            MenuItem diskListViewContextMenuCompactDisk = cm.Items[idx++] as MenuItem;
            Separator diskListViewContextMenuSeparator2 = cm.Items[idx++] as Separator;
            MenuItem diskListViewContextMenuMemo = cm.Items[idx++] as MenuItem;

            List<Disk> list = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) list.Add(i);

            diskListViewContextMenuModify.IsEnabled = (list.Count > 0);
            diskListViewContextMenuDelete.IsEnabled = (list.Count > 0);

            // Create-child and recreate need exactly one File disk. Merge also needs a nonzero
            // parentKey and a parent with exactly one child. A parent with two children disables
            // merge, and a null parent makes the comparison null == 1, which is false.
            diskListViewContextMenuCreateChildDisk.IsEnabled = (list.Count == 1 && list[0].type == Disk.Type.File);
            diskListViewContextMenuMergeChildDisk.IsEnabled = (list.Count == 1 && list[0].type == Disk.Type.File && ((list[0].parentKey != 0) ? (list[0].parent?.getChildren()?.Count == 1) : false));
            diskListViewContextMenuRecreateDisk.IsEnabled = (list.Count == 1 && list[0].type == Disk.Type.File);

            // Compact is enabled when at least one selected disk is a File disk without children.
            // Other disks in the selection are dropped by the click handler.
            diskListViewContextMenuCompactDisk.IsEnabled = (list.Where(i => (i.type == Disk.Type.File && (i.children == null || i.children.Count == 0))).Count() > 0);
            // Editing a memo requires exactly one selected disk.
            diskListViewContextMenuMemo.IsEnabled = (list.Count == 1);
        }

        /// <summary>
        /// Adds disks in steps. DiskAddWindow picks the type, ServerSelectWindow picks a server,
        /// and a type-specific dialog picks the drive or files. The result goes to
        /// /Manager/DiskAddModify with __type Add. Cancelling any dialog returns before the list is
        /// disabled.
        /// </summary>
        private async void diskListViewContextMenuAdd_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            DiskAddWindow f1 = new DiskAddWindow();
            f1.Owner = Window.GetWindow(this);
            f1.ShowDialog();
            if (f1.DialogResult != true) return;

            ServerSelectWindow f2 = new ServerSelectWindow();
            f2.Owner = Window.GetWindow(this);
            f2.store = store;
            // The server dialog is skipped only when the store has exactly one server and that
            // server is online. One offline server, or two servers, still shows the dialog.
            if (store.servers?.Count == 1 && store.servers[0].isOnline) f2.server = store.servers[0];
            else
            {
                bool? r = f2.ShowDialog();
                if (r != true) return;
            }

            List<Disk> disks = null;
            // A type other than Logical or File leaves disks null, and the method returns at the
            // check below.
            switch (f1.diskType)
            {
                case Disk.Type.Logical:
                    {
                        DiskLogicalWindow w = new DiskLogicalWindow();
                        w.Owner = Window.GetWindow(this);
                        w.server = f2.server;
                        w.store = store;
                        w.type = DiskLogicalWindow.Type.Add;
                        bool? r = w.ShowDialog();
                        if (r != true) return;

                        // Rejects a drive letter that an existing Logical disk already uses. If D
                        // is present, for example, choosing D shows a message and nothing is sent.
                        if (store.disks.Find(i => (i.type == Disk.Type.Logical && i.logicalDrive == w.logicalDrive)) != null) { norveRio.wMessageBox.show(this, $"드라이브 {w.logicalDrive}: 는 이미 추가되어 있습니다.", "디스크 확인", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None); return; }

                        disks = new List<Disk> { new Disk { key = store.getNewDiskKey(App.random), logicalDrive = w.logicalDrive, type = Disk.Type.Logical } };
                    }
                    break;
                case Disk.Type.File:
                    {
                        RemoteFileSelectWindow w = new RemoteFileSelectWindow();
                        w.Owner = Window.GetWindow(this);
                        w.pattern = $"*.vhd";
                        w.server = f2.server;
                        w.store = store;
                        w.mode = RemoteFileSelectWindow.Mode.FileSelect;
                        // The filter keeps directories, so the user can browse into them, and
                        // files ending in .vhd in any letter case. "A.VHD" is kept and "a.vhdx" is
                        // dropped.
                        w.filter = (dirFiles) => dirFiles.Where(i => (i.isDirectory || i.name.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))).ToList();
                        bool? r = w.ShowDialog();
                        if (r != true) return;

                        // Creates one Disk per chosen file, and each one gets its own key from
                        // store.getNewDiskKey.
                        disks = w.fileNames.Select(i => new Disk { filePath = i, key = store.getNewDiskKey(App.random), type = Disk.Type.File }).ToList();
                    }
                    break;
            }
            if (disks == null) return;

            // If any new key equals a key already in store.disks, the whole add is dropped without
            // a message.
            if (store.disks.Find(i => (disks.Find(j => (j.key == i.key)) != null)) != null) return;
            try
            {
                diskListView.IsEnabled = false;

                // The JSON body is an object with a disks array of filePath, key, logicalDrive,
                // memo, physicalDrive and type. The same shape is used by the modify handler.
                var requestContent = norveRio.wJson.serializeJsonToString(new
                {
                    disks = disks.Select(i => new
                    {
                        filePath = i.filePath,
                        key = i.key,
                        logicalDrive = i.logicalDrive,
                        memo = i.memo,
                        physicalDrive = i.physicalDrive,
                        type = i.type,
                    }),
                });

                var c = new norveRio.wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10000,
                };
                // Auth, socket id, store id and operation go in headers rather than the body.
                // __type tells Add from Modify on the shared DiskAddModify endpoint.
                c.addRequestHeader("__auth", App.auth);
                c.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
                c.addRequestHeader("__storeId", store._id);
                c.addRequestHeader("__type", "Add");
                // The return value is not used. The status is read afterwards from the same
                // context object c that was passed in.
                await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/DiskAddModify", null, c);
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"추가를 실패하였습니다. ({c.responseStatusCode})", "추가 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
            }
            catch { }

            // Unlike the server handlers, the disk handlers reload the group and refresh the
            // StoreWindow but not the main window's store list.
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();

            diskListView.IsEnabled = true;
        }

        /// <summary>
        /// Edits one disk at a time, after re-checking that its key still exists in the store. For
        /// a Logical disk it changes the drive letter, and for a File disk the file path.
        /// </summary>
        private async void diskListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            if (diskListView.SelectedItems.Count == 0) return;
            if (diskListView.SelectedItems.Count > 1)
            {
                norveRio.wMessageBox.show(this, "수정은 한 번에 하나씩만 할 수 있습니다.", "수정 개수 제한", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return;
            }

            Disk disk = diskListView.SelectedItem as Disk;
            if (disk == null) return;
            if (store.getDisk(disk.key) == null) return;

            ServerSelectWindow f2 = new ServerSelectWindow();
            f2.Owner = Window.GetWindow(this);
            f2.store = store;
            // The server dialog is skipped under the same rule as in the add flow: exactly one
            // server, and it is online.
            if (store.servers?.Count == 1 && store.servers[0].isOnline) f2.server = store.servers[0];
            else
            {
                bool? r = f2.ShowDialog();
                if (r != true) return;
            }

            switch (disk.type)
            {
                case Disk.Type.Logical:
                    {
                        DiskLogicalWindow w = new DiskLogicalWindow();
                        w.Owner = Window.GetWindow(this);
                        w.server = f2.server;
                        w.store = store;
                        w.type = DiskLogicalWindow.Type.Modify;
                        // Preloads the dialog with the current drive letter.
                        w.logicalDrive = (char)disk.logicalDrive;
                        bool? r = w.ShowDialog();
                        if (r != true) return;

                        // The duplicate check leaves out this disk's own key, so keeping the same
                        // letter passes.
                        if (store.disks.Find(i => (i.key != disk.key && i.type == Disk.Type.Logical && i.logicalDrive == w.logicalDrive)) != null) { norveRio.wMessageBox.show(this, $"드라이브 {w.logicalDrive}: 는 이미 추가되어 있습니다.", "디스크 확인", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None); return; }

                        // The in-memory Disk is changed here, before the request is sent, and
                        // stays changed even if the request fails.
                        disk.logicalDrive = w.logicalDrive;
                    }
                    break;
                case Disk.Type.File:
                    {
                        RemoteFileSelectWindow w = new RemoteFileSelectWindow();
                        w.Owner = Window.GetWindow(this);
                        w.pattern = $"*.vhd";
                        w.server = f2.server;
                        w.store = store;
                        w.mode = RemoteFileSelectWindow.Mode.FileSelect;
                        w.filter = (dirFiles) => dirFiles.Where(i => (i.isDirectory || i.name.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase))).ToList();
                        // The file dialog opens in the folder of the current VHD.
                        w.defaultDirectory = Path.GetDirectoryName(disk.filePath);
                        bool? r = w.ShowDialog();
                        if (r != true) return;

                        // Only the first chosen file is used. Paths are compared ignoring case, so
                        // "c:\X\a.vhd" clashes with another disk's "C:\x\A.vhd".
                        if (store.disks.Find(i => (i.key != disk.key && i.type == Disk.Type.File && i.filePath.Equals(w.fileNames[0], StringComparison.OrdinalIgnoreCase))) != null) { norveRio.wMessageBox.show(this, $"파일 {w.fileNames[0]} 는 이미 추가되어 있습니다.", "파일 확인", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None); return; }

                        disk.filePath = w.fileNames[0];
                    }
                    break;
                // Any other disk type has nothing to edit here, and the method returns.
                default:
                    return;
            }
            if (disk == null) return;
            try
            {
                diskListView.IsEnabled = false;

                // Sends a one-element disks array in the same shape as the add request, with
                // __type Modify.
                var requestContent = norveRio.wJson.serializeJsonToString(new
                {
                    disks = new[] { new { filePath = disk.filePath, key = disk.key, logicalDrive = disk.logicalDrive, memo = disk.memo, physicalDrive = disk.physicalDrive, type = disk.type, } },
                });

                var c = new norveRio.wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10000,
                };
                c.addRequestHeader("__auth", App.auth);
                c.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
                c.addRequestHeader("__storeId", store._id);
                c.addRequestHeader("__type", "Modify");
                await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/DiskAddModify", null, c);
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"수정을 실패하였습니다. ({c.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
            }
            catch { }

            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();

            diskListView.IsEnabled = true;
        }

        /// <summary>
        /// Deletes the selected disk records through /Manager/DiskDelete, then removes client disk
        /// settings that point to them.
        /// </summary>
        private async void diskListViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) disks.Add(i);
            if (disks.Count == 0) return;

            // When any File disk is selected, a three-way prompt with Cancel as default asks
            // whether to also delete the VHD files. Yes sends a file delete request for the File
            // disk keys only, before the records are deleted. No deletes only the records.
            if (disks.Any(i => (i.type == Disk.Type.File)))
            {
                switch (norveRio.wMessageBox.show(this, $"서버에 존재하는 VHD 파일들도 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel))
                {
                    // The default case shares the Cancel branch, so closing the prompt in any
                    // other way also aborts.
                    default:
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.Yes:
                        App.wmscManager.sendVhdFileDeleteRequest(store.groupId, disks.Where(i => i.type == Disk.Type.File).Select(i => i.key).ToList());
                        break;
                    case MessageBoxResult.No:
                        break;
                }
            }
            else if (norveRio.wMessageBox.show(this, "선택된 디스크들을 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            // Becomes true only on an OK status, and the client clean-up depends on it.
            bool isDeleted = false;
            try
            {
                diskListView.IsEnabled = false;

                // Sends the store id plus one &diskKeys= pair per selected disk in a form-encoded
                // body.
                norveRio.wHttpClientContext c = await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/DiskDelete", null, new norveRio.wHttpClientContext()
                {
                    requestContent = $"auth={App.auth}&socketId={App.wmscManager?.getSocketIdAsHexString()}&_storeId={store._id}" + norveRio.wCommon.arrayConcatenate(disks, null, (i) => $"&diskKeys={i.key}"),
                    requestTimeout = 10000,
                });
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"삭제를 실패하였습니다. ({c.responseStatusCode})", "삭제 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
                else isDeleted = true;
            }
            catch { }

            try
            {
                bool containsClient = false;
                if (isDeleted) foreach (Client i in store.clients)
                {
                    // Once the disks are deleted, client disk settings that point to any deleted
                    // key are removed. The clients are sent back only when at least one of them
                    // changed.
                    if (i.diskSettings.RemoveAll(i1 => (disks.Find(j => (j.key == i1.diskKey)) != null)) > 0) containsClient = true;
                }
                // The whole store.clients collection is sent in Modify mode, not only the changed
                // clients. A failure here is ignored, and the reload steps still run.
                if (containsClient) await ClientWindow.request(store._id, store.clients, ClientWindow.Type.Modify);
            }
            catch { }

            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();

            diskListView.IsEnabled = true;
        }

        /// <summary>
        /// Creates a child VHD for one File disk. First a message asks the servers to create the
        /// file, and then a new record with parentKey set to the parent's key is registered through
        /// DiskAddModify.
        /// </summary>
        private async void diskListViewContextMenuCreateChildDisk_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) disks.Add(i);
            if (disks.Count != 1) return;
            if (disks[0].type != Disk.Type.File) return;

            CreateChildDiskWindow w = new CreateChildDiskWindow();
            w.Owner = Window.GetWindow(this);
            w.parentDisk = disks[0];
            w.store = store;
            bool? r = w.ShowDialog();
            if (r != true) return;

            // Requires at least one online server after the name is chosen. Otherwise the method
            // shows a message and sends nothing.
            if (!store.servers.Any(i => (i.isOnline)))
            {
                norveRio.wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                return;
            }

            // The create message goes out before the record request, so it has already been sent
            // even if the HTTP request fails.
            App.wmscManager.sendCreateChildDisk(store.groupId, disks[0].key, w.diskFileName, DateTime.UtcNow);

            try
            {
                diskListView.IsEnabled = false;

                // The child is placed in the parent's folder. For a parent at D:\vhd\base.vhd and
                // the name child.vhd, the path is D:\vhd\child.vhd.
                var requestContent = norveRio.wJson.serializeJsonToString(new
                {
                    disks = new[] { new { filePath = Path.Combine(Path.GetDirectoryName(disks[0].filePath), w.diskFileName), key = store.getNewDiskKey(App.random), parentKey = disks[0].key, type = Disk.Type.File }, },
                });

                var c = new norveRio.wHttpClientContext()
                {
                    requestContent = requestContent,
                    requestContentType = "application/json",
                    requestTimeout = 10000,
                };
                c.addRequestHeader("__auth", App.auth);
                c.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
                c.addRequestHeader("__storeId", store._id);
                c.addRequestHeader("__type", "Add");
                await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/DiskAddModify", null, c);
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"자식 디스크 생성을 실패하였습니다. ({c.responseStatusCode})", "자식 디스크 생성 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
            }
            catch { }

            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();

            diskListView.IsEnabled = true;
        }

        /// <summary>
        /// Sends a merge request for one File disk to the chosen server's socket. The parent and
        /// child conditions used by the menu are not checked again here.
        /// </summary>
        private void diskListViewContextMenuMergeChildDisk_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) disks.Add(i);
            if (disks.Count != 1) return;
            if (disks[0].type != Disk.Type.File) return;

            ServerSelectWindow f2 = new ServerSelectWindow();
            f2.Owner = Window.GetWindow(this);
            f2.store = store;
            if (store.servers?.Count == 1 && store.servers[0].isOnline) f2.server = store.servers[0];
            else
            {
                bool? r = f2.ShowDialog();
                if (r != true) return;
            }

            App.wmscManager.sendVhdMergeRequest(store.groupId, f2.server.socketId, disks[0].key);
        }

        /// <summary>
        /// After confirmation, and only if some server is online, sends a recreate request for the
        /// disk key to the whole store group with the current UTC time. No server is picked.
        /// </summary>
        private void diskListViewContextMenuRecreateDisk_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) disks.Add(i);
            if (disks.Count != 1) return;
            if (disks[0].type != Disk.Type.File) return;

            if (norveRio.wMessageBox.show(this, "선택된 VHD를 초기화 하시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            if (!store.servers.Any(i => (i.isOnline)))
            {
                norveRio.wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                return;
            }

            App.wmscManager.sendVhdRecreateRequest(store.groupId, disks[0].key, DateTime.UtcNow);
        }

        /// <summary>
        /// Collects only File disks with no children. From a logical disk, a file disk with a child
        /// and a childless file disk, only the last one is kept.
        /// </summary>
        private void diskListViewContextMenuCompactDisk_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems)
            {
                if (i.type == Disk.Type.File)
                {
                    if (i.children == null || i.children.Count == 0) disks.Add(i);
                }
            }
            // If nothing qualifies, the method returns without a prompt.
            if (disks.Count == 0) return;

            if (disks.Any(i => (i.children?.Count > 0)))
            {
                norveRio.wMessageBox.show(this, "자식 디스크가 있을 경우 사용할 수 없습니다.", "VHD 용량 줄이기 제한", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return;
            }
            if (norveRio.wMessageBox.show(this, "선택된 VHD들의 용량을 줄이시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes) return;

            ServerSelectWindow f2 = new ServerSelectWindow();
            f2.Owner = Window.GetWindow(this);
            f2.store = store;
            if (store.servers?.Count == 1 && store.servers[0].isOnline) f2.server = store.servers[0];
            else
            {
                bool? r = f2.ShowDialog();
                if (r != true) return;
            }

            // Sends all the collected keys in one compact request to the chosen server's socket.
            App.wmscManager.sendVhdCompactRequest(store.groupId, f2.server.socketId, disks.Select(i => i.key).ToList());
        }

        /// <summary>
        /// Edits the memo of exactly one disk and sends it to /Manager/DiskMemoModify.
        /// </summary>
        private async void diskListViewContextMenuMemo_Click(object sender, RoutedEventArgs e)
        {
            Store store = DataContext as Store;
            if (store == null) return;

            List<Disk> disks = new List<Disk>();
            foreach (Disk i in diskListView.SelectedItems) disks.Add(i);
            if (disks.Count != 1) return;

            MemoWindow w = new MemoWindow();
            w.memo = disks[0].memo;
            w.Owner = Window.GetWindow(this);
            bool? r = w.ShowDialog();
            if (r != true) return;

            // An empty or missing memo is stored as null rather than an empty string.
            disks[0].memo = ((w.memo?.Length ?? 0) > 0) ? w.memo : null;

            try
            {
                diskListView.IsEnabled = false;

                // The memo is URL-escaped, so "a b&c" is sent as "a%20b%26c". A null memo is sent
                // as an empty value.
                norveRio.wHttpClientContext c = await norveRio.wHttpClient.request("http", App.domainSet, "/Manager/DiskMemoModify", null, new norveRio.wHttpClientContext()
                {
                    requestContent = $"auth={App.auth}&socketId={App.wmscManager?.getSocketIdAsHexString()}&_storeId={store._id}" + norveRio.wCommon.arrayConcatenate(disks, null, (i) => $"&diskKey={disks[0].key}&diskMemo={Uri.EscapeDataString(disks[0].memo ?? "")}"),
                    requestTimeout = 10000,
                });
                if (c.responseStatusCode != HttpStatusCode.OK)
                {
                    norveRio.wMessageBox.show(this, $"수정을 실패하였습니다. ({c.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
            }
            catch { }

            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();

            diskListView.IsEnabled = true;
        }

        /// <summary>
        /// Double-clicking a disk opens the modify flow, but only in the Normal manager type.
        /// </summary>
        private void diskListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (App.managerType != ManagerType.Normal) return;

            diskListViewContextMenuModify_Click(null, null);
        }
    }
}
