/*
 * Carries one network adapter's identifiers and link speed.
 */
namespace ObvaZa
{
    public class NetworkAdapter
    {
        #region Data
        public string description { get; set; }
        public string hardwareId { get; set; }
        public string physicalAddress { get; set; }
        public string pnpDeviceId { get; set; }
        public long speed { get; set; }
        #endregion Data

        #region Supporters
        /// <summary>
        /// Returns description unchanged, so a null description gives a null string.
        /// </summary>
        public override string ToString() => description;
        #endregion
    }
}
