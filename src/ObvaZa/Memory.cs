/*
 * Holds one free-memory and total-memory reading and formats used over total, with each value
 * divided by 1024 twice and shown to one decimal.
 */
namespace ObvaZa
{
    public class Memory
    {
        #region Data
        public ulong freePhysicalMemory { get; set; }
        public ulong totalVisibleMemory { get; set; }
        #endregion Data

        public ulong usedPhysicalMemory => totalVisibleMemory - freePhysicalMemory;

        #region Supporters
        public override string ToString()
        {
            ulong usedPhysicalMemory = this.usedPhysicalMemory;
            ulong totalVisibleMemory = this.totalVisibleMemory;
            // Returns null when used or total is 0. Example: total 16777216 and free 4194304 give
            // used 12582912, shown as "12.0/16.0".
            return usedPhysicalMemory > 0 && totalVisibleMemory > 0
                ? $"{usedPhysicalMemory / 1024.0 / 1024.0:N1}/{totalVisibleMemory / 1024.0 / 1024.0:N1}"
                : null;
        }
        #endregion
    }
}
