/*
 * Describes a display by its device string and resolution, with value equality so two readings of
 * the same display compare and hash as equal.
 */
namespace ObvaZa
{
    public class Monitor
    {
        #region Data
        public string deviceString { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        #endregion Data

        #region Supporters
        /// <summary>
        /// Two monitors are equal only when all three fields match. GetHashCode XORs the same three
        /// fields, so equal monitors get equal hashes.
        /// </summary>
        public override bool Equals(object obj) => obj is Monitor c && deviceString == c.deviceString && width == c.width && height == c.height;
        public override int GetHashCode() => deviceString.GetHashCode() ^ width.GetHashCode() ^ height.GetHashCode();
        public override string ToString() => $"{deviceString} ({width}x{height})";
        #endregion
    }
}
