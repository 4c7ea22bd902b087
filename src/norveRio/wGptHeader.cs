namespace norveRio {
	using System;

	// A view over a GPT header in the caller's buffer: setters write through to it.
	public class wGptHeader {
		private readonly byte[] buffer;
		private readonly int offset;

		public wGptHeader(byte[] buffer, int offset) {
			this.buffer = buffer;
			this.offset = offset;
		}

		private byte[] getBytes(int at, int length) {
			var bytes = new byte[length];
			Array.Copy(this.buffer, this.offset + at, bytes, 0, length);
			return bytes;
		}

		private void setUInt32(int at, uint value) {
			Array.Copy(BitConverter.GetBytes(value), 0, this.buffer, this.offset + at, 4);
		}

		public byte[] signature => getBytes(0, 8);
		public uint revision => BitConverter.ToUInt32(this.buffer, this.offset + 8);
		public uint headerSize => BitConverter.ToUInt32(this.buffer, this.offset + 12);
		public uint headerCRC32 {
			get => BitConverter.ToUInt32(this.buffer, this.offset + 16);
			set => setUInt32(16, value);
		}
		public ulong myLBA => BitConverter.ToUInt64(this.buffer, this.offset + 24);
		public ulong alternateLBA => BitConverter.ToUInt64(this.buffer, this.offset + 32);
		public ulong firstUsableLBA => BitConverter.ToUInt64(this.buffer, this.offset + 40);
		public ulong lastUsableLBA => BitConverter.ToUInt64(this.buffer, this.offset + 48);
		public byte[] diskGUID => getBytes(56, 16);
		public ulong partitionEntryLBA => BitConverter.ToUInt64(this.buffer, this.offset + 72);
		public uint numberOfPartitionEntries => BitConverter.ToUInt32(this.buffer, this.offset + 80);
		public uint sizeOfPartitionEntry => BitConverter.ToUInt32(this.buffer, this.offset + 84);
		public uint partitionEntryArrayCRC32 {
			get => BitConverter.ToUInt32(this.buffer, this.offset + 88);
			set => setUInt32(88, value);
		}
	}
}
