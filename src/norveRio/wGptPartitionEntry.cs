namespace norveRio {
	using System;

	// A view over a 128-byte GPT partition entry in the caller's buffer: setters write through.
	public class wGptPartitionEntry {
		private readonly byte[] buffer;
		private readonly int offset;

		public wGptPartitionEntry(byte[] buffer, int offset) {
			this.buffer = buffer;
			this.offset = offset;
		}

		private byte[] getBytes(int at, int length) {
			var bytes = new byte[length];
			Array.Copy(this.buffer, this.offset + at, bytes, 0, length);
			return bytes;
		}

		public byte[] partitionTypeGUID => getBytes(0, 16);
		public byte[] uniquePartitionGUID {
			get => getBytes(16, 16);
			set => Array.Copy(value, 0, this.buffer, this.offset + 16, 16);
		}
		public ulong startingLBA => BitConverter.ToUInt64(this.buffer, this.offset + 32);
		public ulong endingLBA => BitConverter.ToUInt64(this.buffer, this.offset + 40);
		public ulong attributes => BitConverter.ToUInt64(this.buffer, this.offset + 48);
		public byte[] partitionName => getBytes(56, 72);
	}
}
