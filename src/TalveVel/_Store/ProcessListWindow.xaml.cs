/*
 * Shows a remote machine's process list and keeps it updated about once a second. A timer sends a
 * process-list request for the store's group and this window's socketId. Results are passed in
 * through setProcessListView, which merges them by pid into the bound collection and asks for
 * icons that are missing. setIcons then fills in the icon bytes. Both update methods hand their
 * work to the UI thread with Dispatcher.BeginInvoke. The public fields must be set before Loaded,
 * and closing the window stops the timer and unregisters the window from the store.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using norveRio;

namespace TalveVel._Store {
    public partial class ProcessListWindow: Window {
        public ObvaZa.Client client;
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Created in Window_Loaded and assigned to every ProcessInfo received, so all entries
        /// share one map.
        /// </summary>
        public ObvaZa.ProcessInfo.LiveMap processInfoLiveMap;
        public ObvaZa.Server server;
        public wWmscId socketId;
        public ObvaZa.Store store;

        public ProcessListWindow() {
            InitializeComponent();
            new wListViewColumnResizer(processListView, double.NaN);
            // The first argument is the default direction; each Sort then gives a column's initial
            // direction, descending for CPU and working set. Columns are named through nameof, so
            // they follow the ProcessInfo member names.
            new wListViewColumnSorter(processListView, ListSortDirection.Ascending, new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.processNameStr), ListSortDirection.Ascending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.sid), ListSortDirection.Ascending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.pid), ListSortDirection.Ascending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.userName), ListSortDirection.Ascending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.cpuUsagePerf), ListSortDirection.Descending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.workingSet), ListSortDirection.Descending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.title), ListSortDirection.Ascending), new wListViewColumnSorter.Sort(nameof(ObvaZa.ProcessInfo.fileName), ListSortDirection.Ascending));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Uses the first of client host name, server name and store name that is not null;
            // store must be set if the other two are null.
            Title = (client?.hostName ?? (server?.name ?? store.name)) + " " + Title;
            // setIcons and setProcessListView cast this collection back, so it must exist before
            // any response arrives.
            processListView.ItemsSource = new ObservableCollection<ObvaZa.ProcessInfo>();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = System.TimeSpan.FromMilliseconds(1000);
            dispatcherTimer.Tick += requestProcessList;
            dispatcherTimer.Start();
            processInfoLiveMap = new ObvaZa.ProcessInfo.LiveMap();
            // Requests at once, so the list does not wait for the first one-second tick.
            requestProcessList(null, null);
        }

        private void Window_Closed(object sender, System.EventArgs e) {
            dispatcherTimer?.Stop();
            dispatcherTimer = null;
            // The key must match the one used when this window was registered for the socket.
            ObvaZa.Store.Live.get(store._id).removeWindow($"ProcessListWindow_{socketId}");
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                e.Handled = true;
                Close();
            }
        }

        private void requestProcessList(object sender, System.EventArgs e) {
            App.wmscManager.sendProcessListRequest(store.groupId, socketId);
        }

        /// <summary>
        /// The first menu item is enabled only when a process is selected and a client is attached.
        /// </summary>
        private void processListViewContextMenu_Opened(object sender, RoutedEventArgs e) {
            ((sender as ContextMenu).Items[0] as MenuItem).IsEnabled = (processListView.SelectedItem != null) && (client != null);
        }

        private void processListViewContextMenuTerminate_Click(object sender, RoutedEventArgs e) {
            var pids = new List<int>();
            foreach (ObvaZa.ProcessInfo i in processListView.SelectedItems) {
                pids.Add(i.pid);
            }
            // With nothing selected, no terminate request is sent.
            if (pids.Count == 0) {
                return;
            }
            App.wmscManager.sendTerminateProcessRequest(store.groupId, socketId, pids);
        }

        /// <summary>
        /// Matches icons to entries by file name, ignoring case, and may run on any thread. An
        /// equal non-null byte array is skipped to avoid a needless notification, but a null value
        /// is always written. For example, "C:\A.EXE" updates an entry whose fileName is
        /// "c:\a.exe".
        /// </summary>
        public void setIcons(Dictionary<string, byte[]> iconMap) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                var itemSource = processListView.ItemsSource as ObservableCollection<ObvaZa.ProcessInfo>;
                foreach (var i in iconMap) {
                    foreach (var j in itemSource) {
                        if (j.fileName?.Equals(i.Key, System.StringComparison.OrdinalIgnoreCase) != true) {
                            continue;
                        }
                        if ((i.Value != null) && j.live.iconBytes?.SequenceEqual(i.Value) == true) {
                            continue;
                        }

                        j.live.iconBytes = i.Value;
                        j.changed(nameof(ObvaZa.ProcessInfo.icon));
                    }
                }
            }));
        }

        public void setProcessListView(List<ObvaZa.ProcessInfo> processList) {
            foreach (ObvaZa.ProcessInfo i in processList) {
                i.liveMap = processInfoLiveMap;
            }
            // Built on the caller's thread from the new objects, so only entries with no icon
            // bytes and a non-empty file name are requested.
            var iconRequestFileNameList = processList.Where(i => (i.iconBytes == null) && (i.fileName?.Length > 0)).Select(i => i.fileName).ToList();
            if (iconRequestFileNameList.Count > 0) {
                App.wmscManager.sendIconListRequest(store.groupId, socketId, iconRequestFileNameList);
            }

            this.Dispatcher.BeginInvoke(new System.Action(() => {
                var itemSource = processListView.ItemsSource as ObservableCollection<ObvaZa.ProcessInfo>;
                foreach (var i in processList) {
                    // An existing pid keeps its object and only has its fields refreshed, so the
                    // list row is not replaced.
                    var found = itemSource.FirstOrDefault(j => j.pid == i.pid);
                    if (found == null) {
                        itemSource.Add(i);
                    } else {
                        found.cpuUsagePerf = i.cpuUsagePerf;
                        found.fileName = i.fileName;
                        found.processName = i.processName;
                        found.sid = i.sid;
                        found.title = i.title;
                        found.userName = i.userName;
                        found.workingSet = i.workingSet;
                        found.changedAll();
                    }
                }
                // ToArray takes a snapshot, because removing from an ObservableCollection while
                // enumerating it throws. For example, old pids {10, 20} and new pids {20, 30} give
                // 20 updated, 30 added and 10 removed.
                foreach (var i in itemSource.ToArray()) {
                    if (processList.FirstOrDefault(j => j.pid == i.pid) == null) {
                        itemSource.Remove(i);
                    }
                }
            }));
        }
    }
}
