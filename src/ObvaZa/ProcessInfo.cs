/*
 * Describes one running process for a bound view and keeps its icon bytes outside the snapshot, in
 * a LiveMap keyed by pid. Every read of live or iconBytes goes through liveMap, so liveMap must be
 * set before those are read. Records that share a pid and a map also share one icon. After fields
 * are updated, changedAll raises PropertyChanged for the displayed properties so bindings refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace ObvaZa
{
    public class ProcessInfo : INotifyPropertyChanged
    {
        #region Live
        #region LiveMap
        public class LiveMap
        {
            private Dictionary<int, Live> map = new Dictionary<int, Live>();

            /// <summary>
            /// For a positive pid, returns the cached Live, creating and storing one on first
            /// request while holding a lock on the map. A pid of 0 or below gets a new Live that is
            /// not stored, so anything set on it is lost.
            /// </summary>
            public Live get(int id)
            {
                if (id <= 0) return new Live();
                lock (map)
                    return map.TryGetValue(id, out var live) ? live : map[id] = new Live();
            }
        }
        #endregion LiveMap

        public class Live
        {
            #region For View
            public byte[] iconBytes { get; set; }
            #endregion For View
        }
        #endregion Live

        #region Data
        public float cpuUsagePerf { get; set; }
        public string fileName { get; set; }
        public int pid { get; set; }
        public string processName { get; set; }
        public int sid { get; set; }
        public string title { get; set; }
        public string userName { get; set; }
        public long workingSet { get; set; }

        public ProcessInfo.LiveMap liveMap;
        #endregion Data

        #region Secondary
        /// <summary>
        /// cpuUsagePerf is a fraction, so 0.1234 shows as "12.3%".
        /// </summary>
        public string cpuUsageStr => $"{cpuUsagePerf * 100:N1}%";
        /// <summary>
        /// Builds a new BitmapImage from iconBytes on each read. Missing or empty bytes give null,
        /// and any decode error is caught and also gives null. CacheOption OnLoad makes EndInit
        /// read the whole stream, which is why the stream can be disposed right after.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage icon
        {
            get
            {
                try
                {
                    var iconBytes = this.iconBytes;
                    if (iconBytes == null || iconBytes.Length == 0) return null;
                    using (var stream = new MemoryStream(iconBytes, false))
                    {
                        var unit = new System.Windows.Media.Imaging.BitmapImage();
                        unit.BeginInit();
                        unit.StreamSource = stream;
                        unit.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        unit.EndInit();
                        return unit;
                    }
                }
                catch { }
                return null;
            }
        }
        public byte[] iconBytes => live.iconBytes;
        public ProcessInfo.Live live => liveMap.get(pid);
        /// <summary>
        /// Uses the file-name part of fileName, so a path ending in app.exe gives "app.exe". Falls
        /// back to processName when fileName is null.
        /// </summary>
        public string processNameStr => fileName == null ? processName : Path.GetFileName(fileName);
        /// <summary>
        /// Divides workingSet by 1024 with integer division, so 1536000 gives "1,500 KB" (the group
        /// separator follows the culture).
        /// </summary>
        public string workingSetStr => $"{workingSet / 1024:N0} KB";
        #endregion Secondary

        #region Supporters
        /// <summary>
        /// Raises events under the names the view binds, so cpuUsagePerf and workingSet are
        /// announced through their Str forms, and icon is rebuilt from the current bytes.
        /// </summary>
        public void changedAll()
        {
            changed("cpuUsageStr");
            changed("fileName");
            changed("icon");
            changed("pid");
            changed("processNameStr");
            changed("sid");
            changed("title");
            changed("userName");
            changed("workingSetStr");
        }
        #endregion

        #region Interface Implementations
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion
        #endregion Interface Implementations
    }
}
