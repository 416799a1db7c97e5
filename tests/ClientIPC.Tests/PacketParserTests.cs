/*
 * Checks that PacketParser rebuilds packets made by PacketMessage when one packet arrives over two
 * reads, when two packets arrive in one read, and when too few bytes have arrived to make one.
 */
using ClientIPC.PacketWrapper;
using System.Linq;
using System.Text;
using Xunit;

namespace ClientIPC.Tests
{
    public class PacketParserTests
    {
        private static PacketMessage Packet(string body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(body);
            return new PacketMessage(new PacketHead(0, bytes.Length), bytes);
        }

        [Fact]
        public void PacketSplitOverTwoReadsComesOutWholeAndOnce()
        {
            byte[] raw = Packet("{\"Action\":8}").RawData;
            PacketParser parser = new PacketParser();

            // Five bytes is less than the 8-byte head, so this first part alone makes no packet.
            parser.PushData(raw, 5);
            parser.PushData(raw.Skip(5).ToArray(), raw.Length - 5);

            Assert.Equal("{\"Action\":8}", Encoding.ASCII.GetString(parser.TryParseMessage().MsgContent));
            // The packet's bytes were removed when it was taken, so nothing is left.
            Assert.Null(parser.TryParseMessage());
        }

        [Fact]
        public void TwoPacketsInOneReadComeOutInOrder()
        {
            byte[] read = Packet("first").RawData.Concat(Packet("second").RawData).ToArray();
            PacketParser parser = new PacketParser();

            // Only the first count bytes of the read buffer are taken.
            parser.PushData(read.Concat(new byte[16]).ToArray(), read.Length);

            Assert.Equal("first", Encoding.ASCII.GetString(parser.TryParseMessage().MsgContent));
            Assert.Equal("second", Encoding.ASCII.GetString(parser.TryParseMessage().MsgContent));
            Assert.Null(parser.TryParseMessage());
        }

        [Fact]
        public void BytesShortOfAPacketGiveNull()
        {
            byte[] raw = Packet("body").RawData;
            PacketParser parser = new PacketParser();

            // Three bytes cannot make a head.
            parser.PushData(raw, 3);
            Assert.Null(parser.TryParseMessage());
            // This brings the total held to 10 bytes, a whole head and 2 body bytes, but the
            // 4-byte body needs 12 in all.
            parser.PushData(raw.Skip(3).ToArray(), PacketHead.HEAD_SIZE - 3 + 2);
            Assert.Null(parser.TryParseMessage());
        }
    }
}
