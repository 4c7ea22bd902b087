/*
 * A client's setting for one disk of its store, keyed by diskKey. The disk's details are looked up
 * in store on every read, so store must be set, as Store.setMap does, before they resolve.
 */
using System;

namespace ObvaZa
{
    public class DiskSetting : IComparable, System.ComponentModel.INotifyPropertyChanged
    {
        public long diskKey { get; set; }
        [BsonIgnoreIfDefault]
        public double ramWritebackSizeGB { get; set; }

        public Disk disk => store?.disks.Find(i => i.key == diskKey);

        /// <summary>
        /// A disk that cannot be found shows as "?" with its key in hex, e.g. "? (0000002A)".
        /// </summary>
        public string diskName => disk?.name ?? string.Format("? ({0:X8})", diskKey);

        public System.Windows.Media.Imaging.BitmapImage diskIcon24 => disk?.icon24;

        public string diskTypeStr => disk?.typeStr;

        [BsonIgnore]
        public Store store { get; set; }

        /// <summary>
        /// The copy refers to the same store as the original.
        /// </summary>
        public DiskSetting copy() => new DiskSetting()
        {
            diskKey = this.diskKey,
            ramWritebackSizeGB = this.ramWritebackSizeGB,
            store = this.store,
        };

        #region IComparable
        /// <summary>
        /// Orders by the disks the settings resolve to; a setting without a disk sorts before one
        /// with a disk, and two unresolved settings count as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            var o = (DiskSetting)obj;
            if (this == o) return 0;

            var d = this.disk;
            var d2 = o.disk;
            if (d == d2) return 0;
            if (d == null) return -1;
            if (d2 == null) return 1;
            return d.CompareTo(d2);
        }
        #endregion

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        #endregion
    }
}
