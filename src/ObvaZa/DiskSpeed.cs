/*
 * Read and write speeds of one disk of the store named by _storeId. The disk's name is looked up
 * through Store.getById on each read, falling back to its key in hex.
 */
using norveRio;

namespace ObvaZa
{
    public class DiskSpeed
    {
        public string _storeId;

        public long diskKey { get; set; }
        public int diskReadSpeed { get; set; }
        public int diskWriteSpeed { get; set; }

        public string diskName => Store.getById(_storeId)?.disks?.Find(i => i.key == diskKey)?.name ??
            string.Format("{0:X8}", diskKey);

        /// <summary>
        /// A zero speed gives null, so nothing is shown; any other speed gets a leading space.
        /// </summary>
        public string diskReadSpeedStr => diskReadSpeed == 0 ? null : " " + wCommon.byteSizeToString(diskReadSpeed) + "/s";
        public string diskWriteSpeedStr => diskWriteSpeed == 0 ? null : " " + wCommon.byteSizeToString(diskWriteSpeed) + "/s";

        public override string ToString() => "[" + diskName + "] R(" + wCommon.byteSizeToString(diskReadSpeed) +
            ") W(" + wCommon.byteSizeToString(diskWriteSpeed) + ")";
    }
}
