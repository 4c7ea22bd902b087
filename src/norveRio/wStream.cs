namespace norveRio {
	using System;
	using System.IO;
	using System.Net;

	public class wStream {
		protected MemoryStream stream;

		public wStream(MemoryStream stream) {
			this.stream = stream;
		}

		/// <summary>
		/// The stream is not writable, so the write methods throw on a stream built here.
		/// </summary>
		public wStream(byte[] bytes, int index, int length) {
			this.stream = new MemoryStream(bytes, index, length, false);
		}

		public void writeBytes(byte[] bytes) {
			this.stream.Write(bytes, 0, bytes.Length);
		}

		public void writeByte(byte value) {
			this.stream.WriteByte(value);
		}

		/// <summary>
		/// Written big-endian: 1 goes out as 00 00 00 01 on any host.
		/// </summary>
		public void writeInt(int value) {
			writeBytes(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
		}

		public byte[] readBytes(int length) {
			var bytes = new byte[length];
			// A short read throws instead of returning fewer bytes.
			if (this.stream.Read(bytes, 0, length) != length) {
				throw new EndOfStreamException();
			}
			return bytes;
		}

		public byte readByte() {
			var value = this.stream.ReadByte();
			if (value < 0) {
				throw new EndOfStreamException();
			}
			return (byte)value;
		}

		public int readInt() {
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(readBytes(4), 0));
		}

		public virtual byte[] getBytes() {
			return this.stream.ToArray();
		}

		public virtual long availableLength => this.stream.Length - this.stream.Position;
	}
}
