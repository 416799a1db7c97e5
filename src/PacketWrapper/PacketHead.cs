using System;

namespace ClientIPC.PacketWrapper
{
    /// <summary>
    /// The head in front of every packet: two 32-bit integers, the first value and then the
    /// length of the body in bytes.
    /// </summary>
    public class PacketHead
    {
        public const int HEAD_SIZE = 8;

        public int Type;
        public int BodyLength;

        public PacketHead(int type, int bodyLength)
        {
            Type = type;
            BodyLength = bodyLength;
        }

        /// <summary>
        /// The head as it is written to the stream.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[HEAD_SIZE];
            BitConverter.GetBytes(Type).CopyTo(bytes, 0);
            BitConverter.GetBytes(BodyLength).CopyTo(bytes, 4);
            return bytes;
        }

        /// <summary>
        /// Reads a head from its first HEAD_SIZE bytes.
        /// </summary>
        public static PacketHead FromBytes(byte[] bytes)
        {
            return new PacketHead(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4));
        }
    }
}
