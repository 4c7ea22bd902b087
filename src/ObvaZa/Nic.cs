/*
 * Stores a network card's identity and link speed through LiteDB, with value equality over all
 * four fields and a speed suffix for display.
 */
using LiteDB;

namespace ObvaZa
{
    public class Nic
    {
        #region Data
        public string description { get; set; }
        public string hardwareId { get; set; }
        public string physicalAddress { get; set; }
        public long speed { get; set; }
        #endregion Data

        #region Secondary
        /// <summary>
        /// Not stored. A speed of 0 or less gives null. Otherwise it gives a suffix with a leading
        /// space, in M below 10^9 and in G from 10^9, truncated by integer division. Example:
        /// 100000000 gives " (100M)" and 2500000000 gives " (2G)".
        /// </summary>
        [BsonIgnore]
        public string speedStr
        {
            get
            {
                if (speed <= 0) return null;
                else if (speed < 1000 * 1000 * 1000) return $" ({speed / 1000 / 1000}M)";
                else return $" ({speed / 1000 / 1000 / 1000}G)";
            }
        }
        #endregion

        #region Supporters
        public override bool Equals(object obj) => obj is Nic c && description == c.description && hardwareId == c.hardwareId && physicalAddress == c.physicalAddress && speed == c.speed;
        /// <summary>
        /// Leaves speed out of the hash. This stays consistent with Equals, because Nics that are
        /// equal still get the same hash.
        /// </summary>
        public override int GetHashCode() => description.GetHashCode() ^ hardwareId.GetHashCode() ^ physicalAddress.GetHashCode();
        public override string ToString() => description;
        #endregion
    }
}
