/*
 * Offers the writeback actions for a set of clients. These are turning automatic reset on or off,
 * resetting now, and applying the writeback. Each action is gated by confirmations and online
 * checks before it sends a request through App.wmscManager. Turning reset on or off flips
 * isPermanent on the client objects and saves store.clients through ClientWindow.request. It then
 * sends a settings reload and refreshes the owning StoreWindow. A 200 ms timer keeps re-evaluating
 * which buttons are enabled from the live client state. DialogResult is set only while it is still
 * null, so a handler called from another handler does not set it twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObvaZa;
using norveRio;

namespace TalveVel._Store {
    public partial class WritebackWindow: Window {
        public ClientControl clientControl;
        public List<Client> clients;
        public DispatcherTimer dispatcherTimer;
        public Store store;

        public WritebackWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            cancelButton.Focus();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            dispatcherTimer.Tick += (_1, _2) => buttonEnableDisable();
            dispatcherTimer.Start();
            buttonEnableDisable();
        }

        private void Window_Closed(object sender, EventArgs e) {
            dispatcherTimer?.Stop();
        }

        private async void resetOnButton_Click(object sender, RoutedEventArgs e) {
            // The prompt is skipped once DialogResult is set, which is the case when
            // applyButton_Click calls this method after an apply.
            if (DialogResult == null && wMessageBox.show(this, "라이트백 자동 초기화를 켜시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) {
                return;
            }
            // Automatic reset on is stored as isPermanent = false; turning it off sets true.
            foreach (var i in clients) {
                i.isPermanent = false;
            }
            // The client list is disabled while the save is awaited, so it cannot be edited
            // mid-request.
            clientControl.clientListView.IsEnabled = false;
            // Saves all of store.clients, not only this dialog's clients.
            var clientRequest = await ClientWindow.request(store._id, store.clients, ClientWindow.Type.Modify);
            // A failed save is only reported; the reload request and store refresh still run.
            if (clientRequest.responseStatusCode != System.Net.HttpStatusCode.OK) {
                wMessageBox.show(clientControl, $"클라이언트 수정을 실패하였습니다. ({clientRequest.responseStatusCode})", "수정 실패");
            }
            clientControl.clientListView.IsEnabled = true;
            if (DialogResult == null) {
                DialogResult = true;
            }
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            (Window.GetWindow(clientControl) as StoreWindow).refreshStore();
        }

        private async void resetOffButton_Click(object sender, RoutedEventArgs e) {
            // A client whose disk has child disks blocks the change.
            if (clients.Any(i => i.diskSettings.Any(j => j.disk?.children.Count > 0))) {
                wMessageBox.show(clientControl, "자식 디스크가 존재하여 부모 디스크를 영구 상태로 변경할 수 없습니다.", "실패");
                return;
            } else if (clients.All(i => !i.isOnline)) {
                switch (wMessageBox.show(clientControl, "현재 서버에 라이트백 파일들이 남아 있다면 지금 삭제하시겠습니까?\r\n\r\n예 - 라이트백 파일들을 지금 삭제\r\n아니오 - 라이트백 파일들 그대로 유지", "라이트백 삭제", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)) {
                case MessageBoxResult.No:
                    break;
                case MessageBoxResult.Yes:
                    if (!store.servers.Any(i => i.isOnline)) {
                        wMessageBox.show(clientControl, "현재 온라인 상태인 서버가 없습니다.", "실패");
                        return;
                    }
                    App.wmscManager.sendWritebackResetRequest(store.groupId, clients.Select(i => i.number).ToList());
                    break;
                default:
                    return;
                }
            } else if (wMessageBox.show(this, "라이트백 자동 초기화를 끄시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) {
                return;
            }

            foreach (var i in clients) {
                i.isPermanent = true;
            }
            clientControl.clientListView.IsEnabled = false;
            var clientRequest = await ClientWindow.request(store._id, store.clients, ClientWindow.Type.Modify);
            if (clientRequest.responseStatusCode != System.Net.HttpStatusCode.OK) {
                wMessageBox.show(clientControl, $"클라이언트 수정을 실패하였습니다. ({clientRequest.responseStatusCode})", "수정 실패");
            }
            clientControl.clientListView.IsEnabled = true;
            if (DialogResult == null) {
                DialogResult = true;
            }
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            (Window.GetWindow(clientControl) as StoreWindow).refreshStore();
            // Warns when an online client still holds RAM writeback data, which is still being
            // sent to the server.
            if (clients.Any(i => i.isOnline && i.ramWritebackSizeUsed > 0)) {
                wMessageBox.show(clientControl, "클라이언트의 램 라이트백이 서버로 전송되고 있습니다.\r\n\r\n램 라이트백 크기가 0 바이트로 모두 전송되기 전까지는 클라이언트를 종료하지 마십시오.", "확인", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void resetNowButton_Click(object sender, RoutedEventArgs e) {
            if (!store.servers.Any(i => i.isOnline)) {
                wMessageBox.show(clientControl, "현재 온라인 상태인 서버가 없습니다.", "실패");
                return;
            } else if (wMessageBox.show(this, "라이트백을 초기화 하시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) {
                return;
            }
            if (DialogResult == null) {
                DialogResult = true;
            }
            App.wmscManager.sendWritebackResetRequest(store.groupId, clients.Select(i => i.number).ToList());
        }

        private async void applyButton_Click(object sender, RoutedEventArgs e) {
            // Applying needs every client offline and at least one server online.
            if (clients.Any(i => i.isOnline)) {
                wMessageBox.show(this, "클라이언트가 현재 온라인 상태입니다.", "라이트백 적용 실패");
                return;
            } else if (!store.servers.Any(i => i.isOnline)) {
                wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패");
                return;
            }

            var sb = new StringBuilder();
            foreach (var i in clients) {
                var writebackSize = (long)i.writebackSize;
                foreach (var server in store.servers) {
                    if (!server.isOnline) {
                        continue;
                    }
                    // Only disks with a valid file path count. The fifth character of each path is
                    // passed to getVolumeSize as the drive, and Item1 is used as free space.
                    var diskSettings = i.diskSettings.Where(j => j.disk?.isValidFilePath == true).ToArray();
                    if (diskSettings.Length == 0) {
                        continue;
                    }
                    var freeSize = diskSettings.Select(j => server.getVolumeSize(j.disk.path[4])?.Item1).ToArray();
                    // A server is skipped when any of the disk volume sizes is unknown.
                    if (freeSize.Any(j => j == null)) {
                        continue;
                    }
                    var freeSizeTotal = freeSize.Sum(j => j.Value);
                    // Skip this server when its summed free space covers the writeback size with a
                    // 1 GiB margin to spare. For example, 4 GiB free against a 3.5 GiB writeback is
                    // reported, since 4 < 3.5 + 1.
                    if (freeSizeTotal >= writebackSize + 1024L * 1024 * 1024) {
                        continue;
                    }
                    sb.AppendLine();
                    sb.AppendLine($"클라이언트({i.hostName})의 라이트백 파일 크기: {writebackSize.byteSizeToString()}");
                    // Only the first disk's drive is named, although freeSizeTotal sums all of the
                    // client's disks.
                    sb.AppendLine($"서버({server.name})의 {diskSettings[0].disk.path[4]} 드라이브의 남은 크기: {freeSizeTotal.byteSizeToString()}");
                }
            }
            if (sb.Length > 0) {
                wMessageBox.show(this, $"서버 드라이브의 남은 공간이 부족하여 라이트백을 적용할 수 없습니다.\r\n{sb}", "실패");
                return;
            }

            // The prompt's text box takes an optional memo for the VHD disks.
            var box = wMessageBox.prompt(this, "라이트백을 적용하시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, true, "VHD 디스크 메모");
            if (box.result != MessageBoxResult.Yes) {
                return;
            }
            if (DialogResult == null) {
                DialogResult = true;
            }
            // The apply request is sent before the memo is handled, so memo failures do not affect
            // it.
            App.wmscManager.sendWritebackApplyRequest(store.groupId, clients.Select(i => i.number).ToList());

            bool refreshStore = false;
            var memo = box.inputTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(memo)) {
                // A set of distinct keys of file-type disks across all clients, so each disk gets
                // the memo once.
                var diskKeySet = clients.SelectMany(i => i.diskSettings.Where(j => j.disk?.type == Disk.Type.File).Select(j => j.disk.key)).ToHashSet();
                foreach (var i in diskKeySet) {
                    var disk = store.disks.Find(j => j.key == i);
                    if (disk != null) {
                        // Appends with a space and trims; "base" plus "v2" gives "base v2", and an
                        // empty memo gives "v2".
                        disk.memo = (disk.memo + " " + memo).Trim();
                        try {
		                    // Errors are swallowed, so refreshStore is set only after a request
		                    // completes without throwing.
		                    await wHttpClient.request("http", App.domainSet, "/Manager/DiskMemoModify", null, new wHttpClientContext {
		                        requestContent = $"auth={App.auth}&socketId={App.wmscManager?.getSocketIdAsHexString()}&_storeId={store._id}&diskKey={disk.key}&diskMemo={Uri.EscapeDataString(disk.memo)}",
		                        requestTimeout = 10000,
		                    });
                            refreshStore = true;
                        } catch {
                        }
                    }
                }
            }

            // If any client has automatic reset off, this chains into resetOnButton_Click without
            // awaiting it. That call skips its prompt, turns reset on and refreshes the store
            // itself.
            if (clients.Any(i => i.isPermanent)) {
                resetOnButton_Click(sender, e);
            } else if (refreshStore) {
                (Window.GetWindow(clientControl) as StoreWindow).refreshStore();
            }
        }

        /// <summary>
        /// resetOff is enabled only when no online client has a RAM writeback setting. Apply is
        /// enabled when every client is offline, has zero RAM writeback in use and either lacks a
        /// RAM writeback setting or is permanent, and every disk is present with no children. For
        /// example, one offline, non-permanent client with a RAM writeback setting keeps apply
        /// disabled.
        /// </summary>
        private void buttonEnableDisable() {
            resetOnButton.IsEnabled = clients.Any(i => i.isPermanent);
            resetOffButton.IsEnabled = clients.Any(i => !i.isPermanent) && clients.All(i => !i.isOnline || !i.hasRamWritebackSetting);
            applyButton.IsEnabled = !clients.Any(i => {
                if (!i.isOnline) {
                    if (!i.hasRamWritebackSetting || i.isPermanent) {
                        return i.ramWritebackSizeUsed > 0;
                    }
                }
                return true;
            }) && clients.All(i => i.diskSettings.All(j => j.disk?.children.Count == 0));
        }
    }
}
