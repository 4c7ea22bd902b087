/*
 * Builds and parses framed packets: a caller-supplied sign, a version byte, an id byte and a
 * 4-byte big-endian total length, then the payload. The constructor writes a -1 length placeholder
 * that getBytes overwrites with the real size. createFromBytes and createFromStream return null
 * while too few bytes are present and throw when the sign or the declared length is invalid.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using static System.Net.IPAddress;

namespace norveRio {
	public class wPacket : wStream {
		/// <summary>
		/// Header bytes after the sign: version, id and the 4-byte length.
		/// </summary>
		private const int headerSize = 6;

		public byte[] sign;
		public byte version;
		public byte id;
		public Int32 length;

		public wPacket(byte[] sign, byte version, byte id) : base(new MemoryStream(2048)) {
			writeBytes(sign);
			writeByte(version);
			writeByte(id);
			writeInt(-1);
			this.sign = sign;
			this.version = version;
			this.id = id;
		}

		private wPacket(byte[] bytes, int index, int length) : base(bytes, index, length) { }

		/// <summary>
		/// With a 2-byte sign, at least 8 bytes are needed and the length is read from offset
		/// index+4.
		/// </summary>
		public static wPacket createFromBytes(byte[] sign, byte[] bytes, int index=0, int length=-1) {
			if(length==-1) { length = bytes.Length-index; }
			if(length<=0) { return null; }
			if(length<(sign.Length+headerSize)) { return null; }

			for(var a=0; a<sign.Length; a++) {
				if(bytes[index+a]!=sign[a]) { throw new Exception("Packet sign is not correct."); }
			}
			var plength = NetworkToHostOrder(BitConverter.ToInt32(bytes, index+sign.Length+2));
			if(plength<(sign.Length+headerSize)) { throw new Exception("Packet length is not correct."); }
			if(length<plength) { return null; }
			var packet = new wPacket(bytes, index, plength);
			packet.sign = packet.readBytes(sign.Length);
			packet.version = packet.readByte();
			packet.id = packet.readByte();
			packet.length = packet.readInt();
			return packet;
		}

		public static wPacket createFromStream(byte[] sign, MemoryStream stream) {
			var length = stream.Length-stream.Position;
			if(length<=0) { return null; }

			var packet = createFromBytes(sign, stream.GetBuffer(), (int)stream.Position, (int)length);
			// The stream advances only past a complete packet, so a partial one stays buffered for
			// a later call.
			if(packet!=null) { stream.Position += packet.length; }
			return packet;
		}

		public override byte[] getBytes() {
			var bytes = base.getBytes();
			Array.Copy(BitConverter.GetBytes(HostToNetworkOrder(bytes.Length)), 0, bytes, sign.Length+headerSize-4, 4);
			return bytes;
		}

		public override long availableLength => length-stream.Position;
	}
}
