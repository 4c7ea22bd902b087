/*
 * One directory entry in a file listing: raw attributes, UTC tick times and a byte size, with
 * display strings and an icon derived on each read, and an ordering that puts directories first.
 */
using System;
using System.IO;
using norveRio;

namespace ObvaZa
{
    public class DirFile : IComparable
    {
        public long creationTimeUtc { get; set; }
        public FileAttributes fileAttributes { get; set; }
        public bool isEnabled { get; set; }
        public long lastWriteTimeUtc { get; set; }
        public string name { get; set; }
        public long size { get; set; } // 단위: byte.

        /// <summary>
        /// A tick count of zero means the time is unknown and shows as empty text; otherwise the
        /// UTC ticks are turned into local time before formatting.
        /// </summary>
        public string creationTimeStr => creationTimeUtc == 0 ? "" : wCommon.dateTimeToString(
            new DateTime(creationTimeUtc, DateTimeKind.Utc).ToLocalTime(), false);
        public System.Windows.Media.Imaging.BitmapSource icon => wIconDefault.get(name,
            fileAttributes, wIconDefault.Size.Small);
        public double iconOpacity => fileAttributes.HasFlag(FileAttributes.Hidden) ? 0.5 : 1;
        public bool isDirectory => fileAttributes.HasFlag(FileAttributes.Directory);
        public bool isFile => !fileAttributes.HasFlag(FileAttributes.Directory);
        public string lastWriteTimeStr => lastWriteTimeUtc == 0 ? "" :
            wCommon.dateTimeToString(new DateTime(lastWriteTimeUtc, DateTimeKind.Utc).ToLocalTime(), false);
        /// <summary>
        /// Sizes round up to whole kilobytes, so 1 byte shows as "1 KB" and 1025 bytes as "2 KB";
        /// directories show nothing.
        /// </summary>
        public string sizeStr => isFile ? string.Format("{0:N0} KB", Math.Ceiling(size / 1024.0)) : "";

        public override string ToString() => name + (isDirectory ? "" : string.Format(" ({0:N0})", size));

        /// <summary>
        /// Directories sort before files, "." before "..", and both before other directories; the
        /// rest sort by string.CompareTo on the name, e.g. {"b", "..", "a.txt", "."} sorts as ".",
        /// "..", "b", "a.txt".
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
}
