using System;
using System.IO;
using System.Text;
using norveRio;
using Xunit;

namespace TalveVel.Tests
{
    public class PacketTests
    {
        private static readonly byte[] sign = Encoding.ASCII.GetBytes("NRW");

        private static byte[] build(byte id, int value)
        {
            var packet = new wPacket(sign, 1, id);
            packet.writeInt(value);
            return packet.getBytes();
        }

        [Fact]
        public void PacketRoundTripsWithBigEndianLength()
        {
            var bytes = build(27, 0x01020304);
            // Bytes 5 to 8 hold the length big-endian. It covers the whole packet: a 9-byte header
            // plus the 4-byte int makes 13.
            Assert.Equal(new byte[] { 0, 0, 0, 13 }, new[] { bytes[5], bytes[6], bytes[7], bytes[8] });
            var packet = wPacket.createFromBytes(sign, bytes);
            Assert.Equal(27, packet.id);
            Assert.Equal(13, packet.length);
            // availableLength counts only the unread payload.
            Assert.Equal(4, packet.availableLength);
            Assert.Equal(0x01020304, packet.readInt());
        }

        [Fact]
        public void StreamYieldsPacketsOnlyWhenComplete()
        {
            var bytes = build(3, 7);
            var both = new byte[bytes.Length * 2];
            bytes.CopyTo(both, 0);
            build(4, 8).CopyTo(both, bytes.Length);

            var stream = new MemoryStream();
            stream.Write(both, 0, 10);
            stream.Position = 0;
            // Ten bytes are less than one 13-byte packet, so nothing is returned and the stream
            // rewinds for the next attempt.
            Assert.Null(wPacket.createFromStream(sign, stream));
            Assert.Equal(0, stream.Position);

            stream.Position = stream.Length;
            stream.Write(both, 10, both.Length - 10);
            stream.Position = 0;
            var first = wPacket.createFromStream(sign, stream);
            var second = wPacket.createFromStream(sign, stream);
            Assert.Equal(new[] { 3, 4 }, new int[] { first.id, second.id });
            Assert.Equal(8, second.readInt());
            // At the end of the stream the call returns null instead of throwing.
            Assert.Null(wPacket.createFromStream(sign, stream));
        }

        [Fact]
        public void WrongSignThrows()
        {
            var bytes = build(3, 7);
            bytes[0] = (byte)'X';
            // A packet whose sign does not match is rejected by an exception, not by null.
            Assert.ThrowsAny<Exception>(() => wPacket.createFromBytes(sign, bytes));
        }
    }
}
