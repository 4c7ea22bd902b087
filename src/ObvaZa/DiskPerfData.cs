/*
 * Holds one drive's sampled idle times and queue lengths, with its free and total space, and turns
 * them into a warning colour and text lines. Both arrays must be set before the colour or either
 * text is read.
 */
using System.Linq;
using System.Text;
using norveRio;

namespace ObvaZa
{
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
                // Red when 97% or more of the drive is used or any idle-time sample is 10 or less;
                // otherwise royal blue.
                if (usedRatio >= 0.97 || idleTimes.Any(i => i <= 10)) return System.Windows.Media.Colors.Red;
                return System.Windows.Media.Colors.RoyalBlue;
            }
        }

        /// <summary>
        /// The fraction of space in use, or 0 when the total is unknown; e.g. 30 free of 120 gives
        /// 0.75.
        /// </summary>
        public double usedRatio => totalSize > 0 ? 1 - (double)availableFreeSpace / totalSize : 0;

        public string toString
        {
            get
            {
                var sb = new StringBuilder(256);
                sb.Append(drive);
                sb.Append(':');
                // Idle times print as busy percentages, so an idle time of 85 shows as " 15%".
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
}
