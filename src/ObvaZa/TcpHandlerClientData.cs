using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using norveRio;

namespace ObvaZa
{
    /// <summary>
    /// The model's unqualified BsonIgnore, found before LiteDB's in this namespace. It is LiteDB's
    /// own attribute, so the database leaves these members out. Cpu and Gpu name LiteDB.BsonIgnore
    /// in full instead.
    /// </summary>
    public class BsonIgnoreAttribute : LiteDB.BsonIgnoreAttribute
    {
    }

    public class BsonIgnoreIfDefaultAttribute : LiteDB.BsonIgnoreIfDefaultAttribute
    {
    }

    public class Cpu
    {
        public string name { get; set; }

        [LiteDB.BsonIgnore]
        public float temperature { get; set; }
        [LiteDB.BsonIgnore]
        public float usage { get; set; }

        /// <summary>
        /// Equality is by name only, so temperature and usage are ignored. name must be non-null
        /// for GetHashCode and nameLower.
        /// </summary>
        public override bool Equals(object obj)
        {
            var x = obj as Cpu;
            if (x == null) return false;
            return name == x.name;
        }

        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        [LiteDB.BsonIgnore]
        public string nameLower => name.ToLowerInvariant();

        public override string ToString() => name;
    }

    public class DirFile : IComparable
    {
        public long creationTimeUtc { get; set; }
        public FileAttributes fileAttributes { get; set; }
        public bool isEnabled { get; set; }
        public long lastWriteTimeUtc { get; set; }
        public string name { get; set; }
        public long size { get; set; } // 단위: byte.

        /// <summary>
        /// 0 means no time is known, and shows as empty.
        /// </summary>
        public string creationTimeStr => creationTimeUtc == 0 ? "" : wCommon.dateTimeToString(
            new DateTime(creationTimeUtc, DateTimeKind.Utc).ToLocalTime(), false);
        public System.Windows.Media.Imaging.BitmapSource icon => wIconDefault.get(name,
            fileAttributes, wIconDefault.Size.Small);
        /// <summary>
        /// Hidden entries are drawn at half opacity.
        /// </summary>
        public double iconOpacity => fileAttributes.HasFlag(FileAttributes.Hidden) ? 0.5 : 1;
        public bool isDirectory => fileAttributes.HasFlag(FileAttributes.Directory);
        public bool isFile => !fileAttributes.HasFlag(FileAttributes.Directory);
        public string lastWriteTimeStr => lastWriteTimeUtc == 0 ? "" :
            wCommon.dateTimeToString(new DateTime(lastWriteTimeUtc, DateTimeKind.Utc).ToLocalTime(), false);
        /// <summary>
        /// Rounds up to whole KB: 0 gives "0 KB", 1 gives "1 KB", and 1025 gives "2 KB".
        /// Directories show nothing.
        /// </summary>
        public string sizeStr => isFile ? string.Format("{0:N0} KB", Math.Ceiling(size / 1024.0)) : "";

        public override string ToString() => name + (isDirectory ? "" : string.Format(" ({0:N0})", size));

        /// <summary>
        /// Directories sort before files, "." and ".." come first among directories, and the rest
        /// sort by name using the culture-sensitive string comparison. obj must be a DirFile.
        /// </summary>
        public int CompareTo(object obj)
        {
            var x = obj as DirFile;
            if (this == x) return 0;

            if (isDirectory && x.isFile) return -1;
            if (isFile && x.isDirectory) return 1;

            if (isDirectory)
            {
                if (name == "." && x.name == ".") return 0;
                if (name == ".." && x.name == "..") return 0;
                if (name == ".") return -1;
                if (x.name == ".") return 1;
                if (name == "..") return -1;
                if (x.name == "..") return 1;
            }

            return name.CompareTo(x.name);
        }
    }

    /// <summary>
    /// Tree node linked through parentKey. The unqualified BsonIgnore members are set at runtime.
    /// </summary>
    public class Disk : IComparable, System.ComponentModel.INotifyPropertyChanged, wParentChildren
    {
        public enum Type { None, Physical, Logical, File, Personal }

        // 서버 전용.
        [BsonIgnore]
        public long downloadedSize;
        [BsonIgnore]
        public bool fileInfoExists;
        [BsonIgnore]
        public long fileInfoLastWriteTimeUtc;
        [BsonIgnore]
        public long fileInfoSize;
        [BsonIgnore]
        public bool isDownloaded;
        [BsonIgnore]
        public Store store;

        [BsonIgnoreIfDefault]
        public string filePath { get; set; } // Type.File 전용. 레지스트리 상에서 subPath.
        public long key { get; set; }
        [BsonIgnoreIfDefault]
        public int logicalDrive { get; set; } // Type.Logical 전용.
        [BsonIgnoreIfDefault]
        public string memo { get; set; }
        [BsonIgnoreIfDefault]
        public long parentKey { get; set; } // 0 이면 루트 노드로 본다.
        [BsonIgnoreIfDefault]
        public int physicalDrive { get; set; } // Type.Physical 전용.
        public Type type { get; set; }

        /// <summary>
        /// Item1 and Item2 come from the store. Physical and logical disks show both, a file shows
        /// only Item2, and with no store the result is null.
        /// </summary>
        public string diskSizeStr
        {
            get
            {
                var t = store?.getDiskSize(key);
                if (t == null) return null;

                switch (type)
                {
                    case Type.Physical:
                    case Type.Logical:
                        return wCommon.byteSizeToString(t.Item1) + " / " + wCommon.byteSizeToString(t.Item2);
                    case Type.File: return wCommon.byteSizeToString(t.Item2);
                }
                return null;
            }
        }

        /// <summary>
        /// For a file, filePath "D:\vhd\a.vhdx" gives "\\?\D:\vhd\". Every other type gives "\".
        /// </summary>
        public string fileDirectory => type == Type.File ? Path.GetDirectoryName(path) + "\\" : "\\";

        public System.Windows.Media.Imaging.BitmapImage icon24
        {
            get
            {
                switch (type)
                {
                    case Type.Physical: return IconSet.disk24;
                    case Type.Logical: return IconSet.disk24;
                    case Type.File: return IconSet.vhd24;
                }
                return null;
            }
        }

        [BsonIgnore]
        public bool isAdded { get; set; } //transient

        /// <summary>
        /// path is "\\?\" + filePath, so filePath has to start with an uppercase drive letter and a
        /// colon, followed by at least one more character. "d:\x" fails.
        /// </summary>
        public bool isValidFilePath => type == Type.File &&
            path?.Length > 6 && path.StartsWith("\\\\?\\") && path[5] == ':' && path[4] >= 'A' && path[4] <= 'Z';

        /// <summary>
        /// Eight hex digits minimum, so larger keys print longer.
        /// </summary>
        public string keyStr => key.ToString("X8");

        public string name
        {
            get
            {
                switch (type)
                {
                    case Type.Physical: return string.Format("{0}", physicalDrive);
                    // logicalDrive holds the character code of the drive letter, for example 67
                    // gives "C".
                    case Type.Logical: return string.Format("{0}", (char)logicalDrive);
                    case Type.File:
                        {
                            string str;
                            // On .NET Framework, invalid path characters make Path throw, in which
                            // case the raw filePath is shown.
                            try { str = Path.GetFileNameWithoutExtension(filePath); }
                            catch { str = filePath; }
                            return str;
                        }
                    case Type.Personal:
                        return "Personal";
                }
                return "-";
            }
        }

        public string onlineCountStr => string.Format("{0} / {1}", store?.getDiskOnlineClientKeySet(key)?.Count ?? 0,
            store?.getDiskClientKeySet(key)?.Count ?? 0);

        public string path
        {
            get
            {
                switch (type)
                {
                    // The Win32 device namespace, for example "\\?\PhysicalDrive0" or "\\?\C:".
                    // Personal gives "-".
                    case Type.Physical: return string.Format("\\\\?\\PhysicalDrive{0}", physicalDrive);
                    case Type.Logical: return string.Format("\\\\?\\{0}:", (char)logicalDrive);
                    case Type.File: return "\\\\?\\" + filePath;
                }
                return "-";
            }
        }

        public string pathForDisplay
        {
            get
            {
                switch (type)
                {
                    case Type.Physical: return string.Format("PhysicalDrive{0}", physicalDrive);
                    case Type.Logical: return string.Format("{0}:", (char)logicalDrive);
                    case Type.File: return filePath;
                }
                return "-";
            }
        }

        public string typeStr
        {
            get
            {
                switch (type)
                {
                    case Type.Physical: return "물리";
                    case Type.Logical: return "논리";
                    case Type.File: return "파일";
                    case Type.Personal: return "개별";
                }
                return type.ToString();
            }
        }

        public override string ToString() => "[" + typeStr + "] " + name + " (" + memo + ")";

        /// <summary>
        /// Sorts by enum order (None, Physical, Logical, File, Personal), then by name, then by
        /// key. The cast throws if obj is not a Disk.
        /// </summary>
        public int CompareTo(object obj)
        {
            var x = (Disk)obj;
            if (this == x) return 0;
            int i;
            i = type.CompareTo(x.type);
            if (i != 0) return i;
            i = name.CompareTo(x.name);
            if (i != 0) return i;
            return key.CompareTo(x.key);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void changed(string propertyName) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        #region wParentChildren
        [BsonIgnore]
        public List<wParentChildren> children;

        [BsonIgnore]
        public wParentChildren parent;

        /// <summary>
        /// children is null until clearChildren runs.
        /// </summary>
        public void addChild(wParentChildren child) => children.Add(child);
        public void clearChildren() => children = new List<wParentChildren>();
        public List<wParentChildren> getChildren() => children;
        public wParentChildren getParent() => parent;
        /// <summary>
        /// A parentKey of 0 marks a root, so the disk is never a child even of a disk whose key is
        /// 0.
        /// </summary>
        public bool isParent(wParentChildren parent) => this.parentKey != 0 && this.parentKey == (parent as Disk)?.key;
        public void setParent(wParentChildren parent) => this.parent = parent;
        #endregion
    }

    public class DiskPerfData
    {
        public char drive;
        public int[] idleTimes;
        public int[] currentDiskQueueLengths;

        public long availableFreeSpace;
        public long totalSize;

        public System.Windows.Media.Color backgroundColor
        {
            get
            {
                // Red when at least 97% is used or any idle time is 10 or below, i.e. at least 90%
                // busy. idleTimes must be non-null.
                if (usedRatio >= 0.97 || idleTimes.Any(i => i <= 10)) return System.Windows.Media.Colors.Red;
                return System.Windows.Media.Colors.RoyalBlue;
            }
        }

        /// <summary>
        /// For example, 30 GB free of 1000 GB gives 0.97, which turns the color red. A totalSize of
        /// 0 gives 0.
        /// </summary>
        public double usedRatio => totalSize > 0 ? 1 - (double)availableFreeSpace / totalSize : 0;

        /// <summary>
        /// Busy percentages only, for example idle 25 gives " 75%". ToString also appends queue
        /// lengths and space.
        /// </summary>
        public string toString
        {
            get
            {
                var sb = new StringBuilder(256);
                sb.Append(drive);
                sb.Append(':');
                foreach (var i in idleTimes) sb.Append(string.Format(" {0,3}%", 100 - i));
                return sb.ToString();
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder(256);
            sb.Append(drive);
            sb.Append(':');
            foreach (var i in idleTimes) sb.Append(string.Format(" {0,3}%", 100 - i));
            foreach (var i in currentDiskQueueLengths) sb.Append(string.Format(" {0:N0}", i));
            sb.Append(" (" + wCommon.byteSizeToString(availableFreeSpace) + " / " + wCommon.byteSizeToString(totalSize) + ")");
            return sb.ToString();
        }
    }

    public class DiskSetting : IComparable, System.ComponentModel.INotifyPropertyChanged
    {
        public long diskKey { get; set; }
        [BsonIgnoreIfDefault]
        public double ramWritebackSizeGB { get; set; }

        /// <summary>
        /// Looked up on every access. It is null with no store or no matching key.
        /// </summary>
        public Disk disk => store?.disks.Find(i => i.key == diskKey);

        public string diskName => disk?.name ?? string.Format("? ({0:X8})", diskKey);

        public System.Windows.Media.Imaging.BitmapImage diskIcon24 => disk?.icon24;

        public string diskTypeStr => disk?.typeStr;

        [BsonIgnore]
        public Store store { get; set; }

        /// <summary>
        /// The copy shares the same store.
        /// </summary>
        public DiskSetting copy() => new DiskSetting()
        {
            diskKey = this.diskKey,
            ramWritebackSizeGB = this.ramWritebackSizeGB,
            store = this.store,
        };

        #region IComparable
        /// <summary>
        /// Settings whose disk is missing sort first, and two missing ones compare equal.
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

    public class DiskSpeed
    {
        public string _storeId;

        public long diskKey { get; set; }
        public int diskReadSpeed { get; set; }
        public int diskWriteSpeed { get; set; }

        /// <summary>
        /// Falls back to the key in hex when the store or the disk is not found.
        /// </summary>
        public string diskName => Store.getById(_storeId)?.disks?.Find(i => i.key == diskKey)?.name ??
            string.Format("{0:X8}", diskKey);

        /// <summary>
        /// A zero speed gives null, so nothing is shown. The leading space is there for
        /// concatenation.
        /// </summary>
        public string diskReadSpeedStr => diskReadSpeed == 0 ? null : " " + wCommon.byteSizeToString(diskReadSpeed) + "/s";
        public string diskWriteSpeedStr => diskWriteSpeed == 0 ? null : " " + wCommon.byteSizeToString(diskWriteSpeed) + "/s";

        public override string ToString() => "[" + diskName + "] R(" + wCommon.byteSizeToString(diskReadSpeed) +
            ") W(" + wCommon.byteSizeToString(diskWriteSpeed) + ")";
    }

    public class Gpu
    {
        public string hardwareId { get; set; }
        public string name { get; set; }

        [LiteDB.BsonIgnore]
        public float temperature { get; set; }
        [LiteDB.BsonIgnore]
        public float usage { get; set; }

        /// <summary>
        /// Both hardwareId and name must match, and both must be non-null for GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            var x = obj as Gpu;
            if (x == null) return false;
            return hardwareId == x.hardwareId && name == x.name;
        }

        public override int GetHashCode()
        {
            return hardwareId.GetHashCode() ^ name.GetHashCode();
        }

        [LiteDB.BsonIgnore]
        public string nameLower => name.ToLowerInvariant();

        public override string ToString() => name;
    }

    public class IconSet
    {
        public static System.Windows.Media.Imaging.BitmapImage baseboard16;
        public static System.Windows.Media.Imaging.BitmapImage blueComputer20;
        public static System.Windows.Media.Imaging.BitmapImage blueComputer32;
        public static System.Windows.Media.Imaging.BitmapImage cpu16;
        public static System.Windows.Media.Imaging.BitmapImage disk24;
        public static System.Windows.Media.Imaging.BitmapImage gpu16;
        public static System.Windows.Media.Imaging.BitmapImage grayComputer20;
        public static System.Windows.Media.Imaging.BitmapImage grayComputer32;
        public static System.Windows.Media.Imaging.BitmapImage greenComputer32;
        public static System.Windows.Media.Imaging.BitmapImage memory16;
        public static System.Windows.Media.Imaging.BitmapImage nic16;
        public static System.Windows.Media.Imaging.BitmapImage redComputer32;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc16;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc20;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc32;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc16;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc20;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc32;
        public static System.Windows.Media.Imaging.BitmapImage vhd24;
        public static System.Windows.Media.Imaging.BitmapImage yellowShield20;
        public static System.Windows.Media.Imaging.BitmapImage yellowComputer32;

        /// <summary>
        /// The 20 and 24 pixel icons are decoded down from larger files. load returns null on
        /// failure, so any of these may be null.
        /// </summary>
        static IconSet()
        {
            baseboard16 = load("setupapi_159_16.png");
            blueComputer20 = load("blueComputer_32.png", 20, 20);
            blueComputer32 = load("blueComputer_32.png");
            cpu16 = load("cpu_16.png");
            disk24 = load("dmdskres_362.png", 24, 24);
            gpu16 = load("gpu_16.png");
            grayComputer20 = load("grayComputer_32.png", 20, 20);
            grayComputer32 = load("grayComputer_32.png");
            greenComputer32 = load("greenComputer_32.png");
            memory16 = load("ram_16.png");
            nic16 = load("nic_16.png");
            redComputer32 = load("redComputer_32.png");
            remoteMstsc16 = load("remote_mstsc_16.png");
            remoteMstsc20 = load("remote_mstsc_32.png", 20, 20);
            remoteMstsc32 = load("remote_mstsc_32.png");
            remoteTightVnc16 = load("remote_tightvnc_16.png");
            remoteTightVnc20 = load("remote_tightvnc_32.png", 20, 20);
            remoteTightVnc32 = load("remote_tightvnc_32.png");
            vhd24 = load("dmdskres_455.png", 24, 24);
            yellowShield20 = load("mstscax_13546_32.png", 20, 20);
            yellowComputer32 = load("yellowComputer_32.png");
        }

        static System.Windows.Media.Imaging.BitmapImage load(string fileName, int width = 0, int height = 0)
        {
            try
            {
                var x = new System.Windows.Media.Imaging.BitmapImage();
                x.BeginInit();
                x.UriSource = new Uri(wCommon.resourceAbsolutePath + fileName, UriKind.Absolute);
                if (width > 0 && height > 0) { x.DecodePixelWidth = width; x.DecodePixelHeight = height; }
                x.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                x.Freeze();

                return x;
            }
            catch
            {
            }

            return null;
        }
    }
}
