namespace norveRio {
	using System.Linq;

	// Identifies a socket behind the wmsc link: a client by its MAC, a server or a group by its id.
	public class wWmscId {
		public wWmscSocketType type;
		public byte[] id;

		public static wWmscId create(wWmscSocketType type, byte[] id) {
			if (id == null || id.Length == 0) {
				return null;
			}
			return new wWmscId {type = type, id = id};
		}

		public override bool Equals(object obj) {
			return obj is wWmscId that && this.type == that.type && this.id.SequenceEqual(that.id);
		}

		public override int GetHashCode() {
			return ToString().GetHashCode();
		}

		public override string ToString() {
			return wCommon.bytesToHexString(this.id);
		}
	}
}
