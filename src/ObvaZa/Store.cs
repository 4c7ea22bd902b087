using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using norveRio;

namespace ObvaZa
{
    /// <summary>
    /// A store with its servers, disks and (when loaded by its window) clients. Runtime state,
    /// such as the open windows, lives in Live, which is looked up by _id.
    /// </summary>
    public class Store : INotifyPropertyChanged
    {
        public enum Type { PcRoom, Etc }

        #region Live
        public class Live
        {
            /// <summary>
            /// Shared by every Store object with the same _id, so a reloaded store keeps its open
            /// windows. All access goes through the lock.
            /// </summary>
            private static Dictionary<string, Store.Live> map = new Dictionary<string, Store.Live>();

            /// <summary>
            /// Open windows by key, e.g. "StoreWindow" or "DumpWindow_{socketId}". Read from the
            /// worker thread too, so all access goes through the lock.
            /// </summary>
            private Dictionary<string, object> windows = new Dictionary<string, object>();

            /// <summary>
            /// A null or empty id gets a fresh, unshared instance.
            /// </summary>
            public static Store.Live get(string _storeId)
            {
                if (string.IsNullOrEmpty(_storeId)) return new Store.Live();
                lock (map)
                    return map.TryGetValue(_storeId, out var live) ? live : map[_storeId] = new Store.Live();
            }

            private object find(string key)
            {
                lock (windows)
                    return windows.TryGetValue(key, out var window) ? window : null;
            }

            /// <summary>
            /// Brings the window registered under key forward. False when there is none.
            /// </summary>
            public bool showWindow(string key)
            {
                var window = find(key);
                if (window == null) return false;
                activate(window);
                return true;
            }

            private static void activate(object window)
            {
                var w = (Window)window;
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
            }

            public void setWindow(string key, Window window) => setWindow(key, window, true, false);

            /// <summary>
            /// Registers the window under key and, when show is set, shows it unless it is showing
            /// already (windows that register themselves from Loaded).
            /// </summary>
            public void setWindow(string key, Window window, bool show, bool showDialog)
            {
                lock (windows)
                    windows[key] = window;
                if (show && !window.IsVisible && !window.IsLoaded)
                {
                    if (showDialog) window.ShowDialog();
                    else window.Show();
                }
            }

            public Window getWindow(string key) => find(key) as Window;

            public void removeWindow(string key)
            {
                lock (windows)
                    windows.Remove(key);
            }
        }
        #endregion Live

        #region Data
        /// <summary>
        /// Keyed by _id. setMap swaps the whole dictionary, so a reader sees either the old map or
        /// the new one, never a mix.
        /// </summary>
        static IReadOnlyDictionary<string, Store> map = new Dictionary<string, Store>();

        public int clientCount { get; set; }
        public int clientLicenseCount { get; set; }
        public ClientLicenseType clientLicenseType { get; set; }
        public List<Client> clients { get; set; }
        public long deletedDate { get; set; }
        public int dhcpDiscoverResponseCount { get; set; }
        public List<Disk> disks { get; set; }
        public string _id { get; set; }
        public int? autoRestartTime { get; set; }
        public bool isDhcpDisabled { get; set; }
        public bool isPxeInputDisabled { get; set; }
        public int linkSpeedAutoReboot { get; set; }
        public string _managerId { get; set; }
        public int maxSsdVhdTransfer { get; set; }
        public string memo { get; set; }
        public int mtu { get; set; }
        public string name { get; set; }
        public int permanentWritebackPath { get; set; }
        public string personalPath { get; set; }
        public long registerDate { get; set; }
        public List<Server> servers { get; set; }
        public Type type { get; set; }
        public bool useVideoReg { get; set; }
        public string writebackPath { get; set; }
        public ulong writebackResetSize { get; set; }
        public int writebackResetTimer { get; set; } = 600;
        #endregion Data

        #region Data Invokers
        public static Store getById(string _id) => _id != null && map.TryGetValue(_id, out var store) ? store : null;

        /// <summary>
        /// Every space-separated term must match a field (AND across terms). Deleted stores stay
        /// in the list.
        /// </summary>
        public static ObservableCollection<Store> getListAsObservable(string keyword)
        {
            var keywords = toKeywords(keyword);
            return new ObservableCollection<Store>(
                from i in map.Values
                where keywords.All(j =>
                    i._id?.ToLowerInvariant().Contains(j) == true ||
                    i.nameTrimmed?.Contains(j) == true ||
                    i.managerNameTrimmed?.Contains(j) == true ||
                    i.bossNamesTrimmed?.Contains(j) == true)
                orderby i.name, i._id
                select i);
        }

        /// <summary>
        /// The servers of every store, filtered like getListAsObservable.
        /// </summary>
        public static ObservableCollection<Server> getServerListAsObservable(string keyword)
        {
            var keywords = toKeywords(keyword);
            return new ObservableCollection<Server>(
                from i in getServers()
                where keywords.All(j =>
                    i.nameTrimmed?.Contains(j) == true ||
                    i.storeNameTrimmed?.Contains(j) == true ||
                    i.managerNameTrimmed?.Contains(j) == true ||
                    i.bossNamesTrimmed?.Contains(j) == true)
                orderby i.storeName, i.name, i._id
                select i);
        }

        private static string[] toKeywords(string keyword) =>
            keyword?.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToArray() ?? new string[0];

        public static IEnumerable<Server> getServers() => map.Values.SelectMany(i => i.servers ?? new List<Server>());

        /// <summary>
        /// The groups whose status is requested: the stores that are not deleted.
        /// </summary>
        public static IEnumerable<string> getGroupIds() => map.Values.Where(i => !i.isDeleted).Select(i => i.groupId);

        public static int getCountByManagerId(string _managerId) => map.Values.Count(i => i._managerId == _managerId);
        public static int getServerCountByManagerId(string _managerId) => map.Values.Where(i => i._managerId == _managerId).Sum(i => i.serverCount);
        public static int getClientCountByManagerId(string _managerId) => map.Values.Where(i => i._managerId == _managerId).Sum(i => i.clientCount);
        public static int getClientLicenseCountByManagerId(string _managerId) => map.Values.Where(i => i._managerId == _managerId).Sum(i => i.clientLicenseCount);

        public static void refreshByManager()
        {
            foreach (var i in map.Values)
            {
                i.changed(nameof(managerNameIdStr));
                foreach (var j in i.servers ?? new List<Server>()) j.refreshByManager();
            }
        }

        /// <summary>
        /// Swaps the map and sets the references that the lists do not carry: store on servers,
        /// disks, clients and disk settings, the clients' Live and primary server, and the disk
        /// tree.
        /// </summary>
        public static void setMap(List<Store> stores)
        {
            foreach (var store in stores)
            {
                store.disks = store.disks ?? new List<Disk>();
                store.servers = store.servers ?? new List<Server>();
                foreach (var i in store.servers) i.store = store;
                foreach (var i in store.disks) i.store = store;
                wParentChildrenStatic.calc(store.disks);
                foreach (var i in store.clients ?? new List<Client>())
                {
                    i.store = store;
                    i.live = Client.Live.get(store._id, i.number);
                    i._primaryServerIdStr = i._primaryServerId;
                    i.diskSettings = i.diskSettings ?? new List<DiskSetting>();
                    foreach (var j in i.diskSettings) j.store = store;
                }
            }
            map = stores.ToDictionary(i => i._id);
        }
        #endregion Data Invokers

        #region Secondary
        public string bossNamesTrimmed => Manager.getOne(_managerId)?.bossNamesTrimmed;
        public Disk getDisk(long key) => disks?.Find(i => i.key == key);
        public HashSet<int> getDiskClientKeySet(long diskKey) => clients?.Where(i => i.diskSettings?.Find(j => j.diskKey == diskKey) != null).Select(i => i.number).ToHashSet();
        public HashSet<int> getDiskOnlineClientKeySet(long diskKey) => clients?.Where(i => i.isOnline && i.diskSettings?.Find(j => j.diskKey == diskKey) != null).Select(i => i.number).ToHashSet();
        /// <summary>
        /// The sizes reported by the first server that knows the disk.
        /// </summary>
        public Tuple<long, long> getDiskSize(long diskKey) => servers?.Select(i => i.getDiskSize(diskKey)).FirstOrDefault(i => i != null);
        /// <summary>
        /// A random positive key that no disk of the store has.
        /// </summary>
        public long getNewDiskKey(Random random)
        {
            while (true)
            {
                long key = random.Next(1, int.MaxValue);
                if (getDisk(key) == null) return key;
            }
        }
        /// <summary>
        /// The store's group on the wmsc link, and part of window keys.
        /// </summary>
        public string groupId => _id;
        public bool isDeleted => deletedDate != 0;
        public Live live => Live.get(_id);
        public string managerNameIdStr => Manager.getOne(_managerId)?.nameIdStr;
        public string managerNameTrimmed => Manager.getOne(_managerId)?.nameTrimmed;
        public string nameTrimmed => name?.Replace(" ", "").ToLowerInvariant();
        public int serverCount => servers?.Count ?? 0;
        public string typeStr => type == Type.PcRoom ? "피씨방" : "기타";
        public void refreshByServer() => changed(nameof(serverCount));
        public override string ToString() => $"{name} ({_id})";
        #endregion

        #region Interface Implementations
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion
        #endregion Interface Implementations
    }
}
