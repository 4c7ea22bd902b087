namespace norveRio {
	public static class wCrc {
		public enum Type {
			CRC32,
		}

		private static readonly uint[] crc32Table = createCrc32Table();

		private static uint[] createCrc32Table() {
			var table = new uint[256];
			for (uint a = 0; a < 256; a++) {
				uint c = a;
				for (int b = 0; b < 8; b++) {
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				table[a] = c;
			}
			return table;
		}

		public static uint get(byte[] data, int offset, int length, Type type) {
			uint crc = 0xFFFFFFFF;
			for (int a = offset; a < offset + length; a++) {
				crc = crc32Table[(crc ^ data[a]) & 0xFF] ^ (crc >> 8);
			}
			return crc ^ 0xFFFFFFFF;
		}
	}
}
