/*
 * A store's disk: a physical drive number, a logical drive letter or a file path, chosen by type,
 * with key as its identity within the store. The BsonIgnore fields carry runtime state. store
 * links back to the owning Store, which supplies sizes and client counts, and parent and children
 * hold a tree that isParent relates through parentKey. The display properties derive the name,
 * paths and icon from the type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using norveRio;

namespace ObvaZa
{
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
        /// <summary>
        /// Set from outside, as Store.setMap does; while it is null, diskSizeStr is null and
        /// onlineCountStr is "0 / 0".
        /// </summary>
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

        public string diskSizeStr
        {
            get
            {
                // The pair comes from the first of the store's servers that knows this key;
                // physical and logical disks show both values, and file disks show only the
                // second.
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
        /// For file disks this is the directory part of path followed by a backslash; every other
        /// type gives a single backslash.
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
        /// Needs a file disk whose path is "\\?\" followed by an uppercase drive letter, a colon
        /// and at least one more character: "\\?\D:\a.vhd" passes, but "\\?\d:\a.vhd" and "\\?\D:"
        /// do not.
        /// </summary>
        public bool isValidFilePath => type == Type.File &&
            path?.Length > 6 && path.StartsWith("\\\\?\\") && path[5] == ':' && path[4] >= 'A' && path[4] <= 'Z';

        /// <summary>
        /// Hex of the key, padded to eight digits, so key 255 gives "000000FF".
        /// </summary>
        public string keyStr => key.ToString("X8");

        public string name
        {
            get
            {
                switch (type)
                {
                    case Type.Physical: return string.Format("{0}", physicalDrive);
                    // logicalDrive holds the character code of the drive letter, so 67 shows as
                    // "C".
                    case Type.Logical: return string.Format("{0}", (char)logicalDrive);
                    case Type.File:
                        {
                            string str;
                            // If the file name cannot be taken from filePath, the raw filePath is
                            // shown instead.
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

        /// <summary>
        /// Online clients using this disk over all clients using it, e.g. "3 / 10".
        /// </summary>
        public string onlineCountStr => string.Format("{0} / {1}", store?.getDiskOnlineClientKeySet(key)?.Count ?? 0,
            store?.getDiskClientKeySet(key)?.Count ?? 0);

        public string path
        {
            get
            {
                switch (type)
                {
                    // These are device paths with the \\?\ prefix; pathForDisplay returns the same
                    // paths without it.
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
        /// Orders by type in enum order, then by name, then by key. Physical names are drive
        /// numbers compared as strings, so drive 10 sorts before drive 2.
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
        /// <summary>
        /// The auto-properties do not raise PropertyChanged themselves, so callers raise it here,
        /// naming the property that changed.
        /// </summary>
        public void changed(string propertyName) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        #region wParentChildren
        [BsonIgnore]
        public List<wParentChildren> children;

        [BsonIgnore]
        public wParentChildren parent;

        /// <summary>
        /// children starts out null, so clearChildren must run before the first addChild.
        /// </summary>
        public void addChild(wParentChildren child) => children.Add(child);
        public void clearChildren() => children = new List<wParentChildren>();
        public List<wParentChildren> getChildren() => children;
        public wParentChildren getParent() => parent;
        /// <summary>
        /// A parentKey of 0 marks a root, which is never a child; otherwise the disk is a child of
        /// the Disk whose key matches, and a parent that is not a Disk gives false.
        /// </summary>
        public bool isParent(wParentChildren parent) => this.parentKey != 0 && this.parentKey == (parent as Disk)?.key;
        public void setParent(wParentChildren parent) => this.parent = parent;
        #endregion
    }
}
