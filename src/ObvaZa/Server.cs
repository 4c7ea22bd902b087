/*
 * Models one server for a WPF view, with settings persisted through LiteDB and changing status
 * held in a nested Live object. Live objects are kept in a static map keyed by the server's _id.
 * Nearly every display property reads through live, which looks the Live up on each access, so
 * Server instances with the same _id share status and the status outlives a replaced Server
 * object. Live raises no events, so code that updates a Live must then call changedAll. setOffline
 * resets the status, notifies bindings and asks the owning Store to refresh. Each Live also caches
 * Client.Live objects by client number.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using norveRio;

namespace ObvaZa
{
    public class Server : IComparable, INotifyPropertyChanged
    {
        #region Live
        /// <summary>
        /// Status of one server, written by other code and read through Server's properties. Its
        /// fields are plain and raise no change events.
        /// </summary>
        public class Live
        {
            #region For Internal
            /// <summary>
            /// Shared by all servers; every access goes through lock(map).
            /// </summary>
            private static Dictionary<string, Server.Live> map = new Dictionary<string, Server.Live>();
            #endregion For Internal

            #region For View
            public int clientOnlineCount;
            public int clientOnlineCountFromModule;
            public int clientOnlineCountFromWmsc;
            public bool cpuHasHighTemp;
            public Cpu[] cpuInfos;
            public string cpuStr;
            public string diskErrorMessage;
            public SortedDictionary<long, Tuple<long, long>> diskSizeMap = new SortedDictionary<long, Tuple<long, long>>();
            public SortedDictionary<string, long> diskFileTimeMap;
            public List<DiskPerfData> diskPerfDatas;
            public DiskSpeed[] diskSpeeds;
            public int dumpFileCount;
            public ulong? freePhysicalMemory;
            public bool isOnline;
            public int lastOnlineTime;
            public int lastStatusRequestTime;
            public string memoryStr;
            public bool nicHasLowSpeed;
            public string nicStr;
            public IPEndPoint openedIpEndPoint;
            /// <summary>
            /// A new Live starts with this ping value and label, and setOffline restores them.
            /// </summary>
            public int pingMs = 9999;
            public string pingMsStr = "∞";
            public ushort rdpPort;
            public SortedDictionary<int, string> syncAndApplyMessageMap;
            public SortedDictionary<string, string> syncMessageMap;
            public ulong? totalVisibleMemory;
            public string versionApp;
            public string versionM;
            public string vhdCompactMessage;
            public string vhdMergeMessage;
            public string vncPassword;
            public ushort vncPort;
            public SortedDictionary<char, Tuple<long, long>> volumeSizeMap = new SortedDictionary<char, Tuple<long, long>>();
            public string windowsVersion;
            public ulong writebackDiskFreeSize;
            public ulong writebackDiskTotalSize;
            public SortedDictionary<string, long> writebackFileTimeMap;
            #endregion For View
            /// <summary>
            /// Keyed by client number and accessed under lock(clientLiveMap) in getClientLive.
            /// </summary>
            public Dictionary<int, Client.Live> clientLiveMap = new Dictionary<int, Client.Live>();

            #region Methods For Live
            #region Event Invokers
            /// <summary>
            /// Returns the Live for _serverId, creating and storing it on first use under the map
            /// lock. A null or empty id gets a new Live that is not stored, so writes to it are
            /// discarded.
            /// </summary>
            public static Server.Live get(string _serverId)
            {
                if (string.IsNullOrEmpty(_serverId)) return new Server.Live();
                lock (map)
                    return map.TryGetValue(_serverId, out var live) ? live : map[_serverId] = new Server.Live();
            }
            /// <summary>
            /// Drops the stored Live so the next get starts fresh; a null id is ignored.
            /// </summary>
            public static void remove(string _serverId)
            {
                if (_serverId == null) return;
                lock (map)
                    map.Remove(_serverId);
            }
            #endregion Event Invokers

            #region Supporters
            /// <summary>
            /// True only when both version strings are null or empty.
            /// </summary>
            public bool isVersionEmpty => string.IsNullOrEmpty(versionApp) && string.IsNullOrEmpty(versionM);
            /// <summary>
            /// Null unless both values are known. Example: total 16 and free 4 give 12.
            /// </summary>
            public ulong? usedPhysicalMemory
            {
                get
                {
                    var t = totalVisibleMemory;
                    var f = freePhysicalMemory;
                    return t != null && f != null ? t.Value - f.Value : null;
                }
            }
            /// <summary>
            /// A missing value counts as 0, and a zero total gives 0. Example: total 16 and free 4
            /// give 12/16 = 0.75.
            /// </summary>
            public double usedPhysicalMemoryRatio
            {
                get
                {
                    var totalVisibleMemory = this.totalVisibleMemory ?? 0;
                    var usedPhysicalMemory = this.usedPhysicalMemory ?? 0;
                    return totalVisibleMemory > 0 ? 1.0 * usedPhysicalMemory / totalVisibleMemory : 0;
                }
            }
            #endregion Supporters
            /// <summary>
            /// Follows the same pattern as get. A positive number returns the cached Client.Live,
            /// which is created with its number set on first use; 0 or below gets a Client.Live
            /// that is not stored.
            /// </summary>
            public Client.Live getClientLive(int number)
            {
                if (number <= 0) return new Client.Live();
                lock (clientLiveMap)
                    return clientLiveMap.TryGetValue(number, out var clientLive) ? clientLive : clientLiveMap[number] = new Client.Live() { number = number };
            }
            #endregion
        }
        #endregion Live

        #region Data

        #region Main
        public long bindIp { get; set; }
        public string _id { get; set; }
        /// <summary>
        /// Filled from the hex text of _id the first time _idBytes is read, then reused.
        /// </summary>
        private byte[] _idBytesCache;
        [BsonIgnore]
        public string _idStr { get; set; }
        [BsonIgnoreIfDefault]
        public bool isDisabled { get; set; }
        public long lastOpenedIpUInt { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        #endregion Data

        /// <summary>
        /// Built from _idBytes with the Server socket type the first time socketId is read, then
        /// reused.
        /// </summary>
        private wWmscId socketIdCache;

        /// <summary>
        /// Not persisted. Display members read store with null-conditional access, but setOffline
        /// calls store directly and needs it set.
        /// </summary>
        [BsonIgnore]
        public Store store;
        #endregion Data

        #region Methods

        #region Secondary
        /// <summary>
        /// bindIp is stored as a long and cast to uint before conversion; bindIpStr does the same.
        /// </summary>
        public IPAddress bindIpAddress => wCommon.ipUIntToIpAddress((uint)bindIp);
        public string bindIpStr => wCommon.ipUIntToString((uint)bindIp);
        public string bossNamesTrimmed => store?.bossNamesTrimmed;
        public int clientOnlineCount => live.clientOnlineCount;
        /// <summary>
        /// Shows online over total, for example "3 / 10". The total comes from the loaded clients
        /// list first, then store.clientCount, then 0.
        /// </summary>
        public string clientOnlineCountStr => $"{clientOnlineCount} / {store?.clients?.Count ?? store?.clientCount ?? 0}";
        public bool cpuHasHighTemp => live.cpuHasHighTemp;
        public BitmapImage cpuIcon => isOnline ? IconSet.cpu16 : null;
        /// <summary>
        /// Gives 0 when cpuInfos is null or empty, and otherwise the highest temperature among the
        /// entries.
        /// </summary>
        public float cpuMaxTemp => live.cpuInfos.let(t => t?.Length > 0 ? t.Max(i => i.temperature) : 0);
        public string cpuStr => live.cpuStr;
        /// <summary>
        /// The bar value is the highest usage among the entries divided by 100, so 85 becomes 0.85.
        /// The bar is red when cpuHasHighTemp is set.
        /// </summary>
        public Usage cpuUsage => new Usage(isOnline, cpuHasHighTemp ? Colors.Red : Colors.RoyalBlue, live.cpuInfos.let(t => t?.Length > 0 ? t.Max(i => i.usage) / 100 : 0), cpuStr, HorizontalAlignment.Left);
        public string diskErrorMessage => live.diskErrorMessage;
        public List<DiskPerfData> diskPerfDatas => live.diskPerfDatas;
        /// <summary>
        /// Keeps only the entries with a nonzero read or write speed, and gives null when no speeds
        /// are recorded.
        /// </summary>
        public DiskSpeed[] diskSpeeds => live.diskSpeeds?.let(t => t.Where(i => i.diskReadSpeed > 0 || i.diskWriteSpeed > 0).ToArray());
        public int dumpFileCount => live.dumpFileCount;
        public Tuple<long, long> getVolumeSize(char drive) => live.volumeSizeMap.TryGetValue(drive, out var set) ? set : null;
        public bool hasDiskError => diskErrorMessage != null;
        public BitmapImage icon20 => isOnline ? IconSet.blueComputer20 : IconSet.grayComputer20;
        public byte[] _idBytes => _idBytesCache ?? (_idBytesCache = wCommon.hexStringToBytes(_id.ToString()));
        public string isEnabledStr => isDisabled ? "X" : "O";
        public bool isOnline => live.isOnline;
        /// <summary>
        /// Looks up the static Live map on every read, taking the map lock each time.
        /// </summary>
        public Live live => Live.get(_id);
        public string managerNameIdStr => store?.managerNameIdStr;
        public string managerNameTrimmed => store?.managerNameTrimmed;
        public BitmapImage memoryIcon => isOnline ? IconSet.memory16 : null;
        public string memoryStr => live.memoryStr;
        /// <summary>
        /// Red once the used ratio reaches 0.9, for example at 0.92.
        /// </summary>
        public Usage memoryUsage => new Usage(isOnline, usedPhysicalMemoryRatio >= 0.9 ? Colors.Red : Colors.RoyalBlue, usedPhysicalMemoryRatio, live.memoryStr, HorizontalAlignment.Right);
        public string nameTrimmed => name?.Replace(" ", "").ToLowerInvariant();
        public bool nicHasLowSpeed => live.nicHasLowSpeed;
        public BitmapImage nicIcon => isOnline ? IconSet.nic16 : null;
        public string nicStr => live.nicStr;
        /// <summary>
        /// Uses the live endpoint when present. Otherwise it builds one with port 0 from the stored
        /// lastOpenedIpUInt, and gives null when that is also 0.
        /// </summary>
        public IPEndPoint openedIpEndPoint => live.openedIpEndPoint.let(e => e != null ? e : lastOpenedIpUInt == 0 ? null : new IPEndPoint(wCommon.ipUIntToIpAddress((uint)lastOpenedIpUInt), 0));
        public string openedIpEndPointStr => openedIpEndPoint?.ToString();
        public int pingMs => live.pingMs;
        public string pingMsStr => live.pingMsStr;
        /// <summary>
        /// An rdpPort of 0 gives no icon. The vnc icons follow the same rule with vncPort.
        /// </summary>
        public BitmapImage rdpIcon16 => rdpPort <= 0 ? null : IconSet.remoteMstsc16;
        public BitmapImage rdpIcon20 => rdpPort <= 0 ? null : IconSet.remoteMstsc20;
        public BitmapImage rdpIcon32 => rdpPort <= 0 ? null : IconSet.remoteMstsc32;
        public ushort rdpPort => live.rdpPort;
        /// <summary>
        /// Only "DISK" gets a fixed label; any other type is shown as stored.
        /// </summary>
        public string typeStr => type == "DISK" ? "디스크" : type;
        public wWmscId socketId => socketIdCache ?? (socketIdCache = wWmscId.create(wWmscSocketType.Server, _idBytes));
        /// <summary>
        /// Takes the first message present, in this order: the sync message with the smallest key,
        /// then VHD compact, VHD merge and disk error. An empty sync map gives a null value and
        /// moves on to the next.
        /// </summary>
        public string statusStr => live.syncMessageMap?.FirstOrDefault().Value ?? live.vhdCompactMessage ?? live.vhdMergeMessage ?? live.diskErrorMessage;
        public string storeName => store?.name;
        public string storeNameTrimmed => store?.nameTrimmed;
        public double usedPhysicalMemoryRatio => live.usedPhysicalMemoryRatio;
        /// <summary>
        /// Null when both versions are empty; otherwise a missing part shows as "-". Example:
        /// versionApp "1.2" with no versionM gives "1.2/-".
        /// </summary>
        public string version => !live.isVersionEmpty ? $"{live.versionApp ?? "-"}/{live.versionM ?? "-"}" : null;
        public BitmapImage vncIcon16 => vncPort <= 0 ? null : IconSet.remoteTightVnc16;
        public BitmapImage vncIcon20 => vncPort <= 0 ? null : IconSet.remoteTightVnc20;
        public BitmapImage vncIcon32 => vncPort <= 0 ? null : IconSet.remoteTightVnc32;
        public string vncPassword => live.vncPassword;
        public ushort vncPort => live.vncPort;
        public string windowsVersion => live.windowsVersion;
        public ulong writebackDiskFreeSize => live.writebackDiskFreeSize;
        public ulong writebackDiskTotalSize => live.writebackDiskTotalSize;
        /// <summary>
        /// Fraction used, so free 30 of a total of 100 gives 0.7. A zero total gives 0.
        /// </summary>
        public double writebackDiskUsedRatio => live.let(t =>
        {
            var freeSize = t.writebackDiskFreeSize;
            var totalSize = t.writebackDiskTotalSize;
            return totalSize > 0 ? 1.0 - (double)freeSize / totalSize : 0;
        });
        public string writebackDiskStr
        {
            get
            {
                // Divides by 1024 three times and rounds to whole numbers, giving an empty string
                // when the total is 0. Example: total 536870912000 with free 107374182400 gives
                // "400 / 500".
                return writebackDiskTotalSize > 0
                    ? $"{(writebackDiskTotalSize - writebackDiskFreeSize) / 1024.0 / 1024.0 / 1024.0:N0} / {writebackDiskTotalSize / 1024.0 / 1024.0 / 1024.0:N0}"
                    : "";
            }
        }
        /// <summary>
        /// Red when free space is at most 21474836480, which is 20 in the units that
        /// writebackDiskStr shows.
        /// </summary>
        public Usage writebackDiskUsage => new Usage(isOnline, writebackDiskFreeSize <= 21474836480 ? Colors.Red : Colors.RoyalBlue, writebackDiskUsedRatio, writebackDiskStr, HorizontalAlignment.Center);
        #endregion

        #region Supporters
        /// <summary>
        /// Raises PropertyChanged for every bound property that reads live. Call it after changing
        /// the Live, because Live notifies no one itself.
        /// </summary>
        public void changedAll()
        {
            changed("clientOnlineCountStr");
            changed("cpuHasHighTemp");
            changed("cpuIcon");
            changed("cpuStr");
            changed("cpuUsage");
            changed("diskErrorMessage");
            changed("diskPerfDatas");
            changed("diskSpeeds");
            changed("dumpFileCount");
            changed("hasDiskError");
            changed("icon20");
            changed("isOnline");
            changed("memoryIcon");
            changed("memoryStr");
            changed("memoryUsage");
            changed("nicHasLowSpeed");
            changed("nicIcon");
            changed("nicStr");
            changed("openedIpEndPointStr");
            changed("pingMsStr");
            changed("rdpIcon16");
            changed("rdpIcon20");
            changed("rdpIcon32");
            changed("statusStr");
            changed("usedPhysicalMemoryRatio");
            changed("version");
            changed("vncIcon16");
            changed("vncIcon20");
            changed("vncIcon32");
            changed("windowsVersion");
            changed("writebackDiskFreeSize");
            changed("writebackDiskTotalSize");
            changed("writebackDiskStr");
            changed("writebackDiskUsage");
        }

        /// <summary>
        /// Null when there is no store or its client list is not loaded. Otherwise it holds the
        /// client numbers whose disk settings reference diskKey.
        /// </summary>
        public HashSet<int> getDiskClientKeySet(long diskKey) => store?.clients?.Where(i => i.diskSettings?.Find(j => j.diskKey == diskKey) != null).Select(i => i.number).ToHashSet();
        /// <summary>
        /// Works like getDiskClientKeySet but counts only clients whose isOnline is true.
        /// </summary>
        public HashSet<int> getDiskOnlineClientKeySet(long diskKey) => store?.clients?.Where(i => i.isOnline && i.diskSettings?.Find(j => j.diskKey == diskKey) != null).Select(i => i.number).ToHashSet();

        /// <summary>
        /// Null when no size is recorded for diskKey.
        /// </summary>
        public Tuple<long, long> getDiskSize(long diskKey) => live.diskSizeMap.TryGetValue(diskKey, out var set) ? set : null;
        /// <summary>
        /// The manager name is read through store, so after a manager changes, this announces it
        /// again.
        /// </summary>
        public void refreshByManager() => changed(nameof(managerNameIdStr));
        /// <summary>
        /// Resets status fields to the values a new Live starts with, and keeps versions, ports,
        /// the VNC password, sync and VHD messages, the endpoint and the size maps. It then
        /// notifies bindings first and the store second.
        /// </summary>
        public void setOffline()
        {
            var live = this.live;
            live.clientOnlineCount = 0;
            live.cpuHasHighTemp = false;
            live.cpuInfos = null;
            live.cpuStr = null;
            live.diskErrorMessage = null;
            live.diskPerfDatas = null;
            live.diskSpeeds = null;
            live.dumpFileCount = 0;
            live.freePhysicalMemory = null;
            live.isOnline = false;
            live.pingMs = 9999;
            live.pingMsStr = "∞";
            live.lastOnlineTime = 0;
            live.memoryStr = null;
            live.nicHasLowSpeed = false;
            live.nicStr = null;
            live.totalVisibleMemory = null;
            live.writebackDiskFreeSize = 0;
            live.writebackDiskTotalSize = 0;

            changedAll();
            store.refreshByServer();
        }
        /// <summary>
        /// Uses openedIpEndPoint, so the parentheses are empty when no endpoint is known.
        /// </summary>
        public override string ToString() => $"{name} ({openedIpEndPoint})";
        #endregion

        #region Supporters
        /// <summary>
        /// Orders the same way as Manager, by name and then _id, after casting obj to Server.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = (Server)obj;
            if (this == other) return 0;

            var compared = name.CompareTo(other.name);
            if (compared != 0) return compared;

            return _id.CompareTo(other._id);
        }
        #endregion

        #region Interface Implementations
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion
        #endregion Interface Implementations
        #endregion Methods
    }
}
