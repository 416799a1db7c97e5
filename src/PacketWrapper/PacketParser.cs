using System.Collections.Generic;

namespace ClientIPC.PacketWrapper
{
    /// <summary>
    /// Puts packets back together from the bytes of a stream. One packet may arrive over several
    /// reads, and one read may hold several packets.
    /// </summary>
    public class PacketParser
    {
        private readonly List<byte> data = new List<byte>();

        /// <summary>
        /// Keeps the first count bytes of a read.
        /// </summary>
        public void PushData(byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                data.Add(buffer[i]);
            }
        }

        /// <summary>
        /// Takes the next whole packet, or returns null while the bytes held don't yet make one.
        /// </summary>
        public PacketMessage TryParseMessage()
        {
            if (data.Count < PacketHead.HEAD_SIZE)
            {
                return null;
            }
            PacketHead head = PacketHead.FromBytes(data.GetRange(0, PacketHead.HEAD_SIZE).ToArray());
            if (data.Count < PacketHead.HEAD_SIZE + head.BodyLength)
            {
                return null;
            }
            byte[] body = data.GetRange(PacketHead.HEAD_SIZE, head.BodyLength).ToArray();
            data.RemoveRange(0, PacketHead.HEAD_SIZE + head.BodyLength);
            return new PacketMessage(head, body);
        }

        /// <summary>
        /// Drops every byte held.
        /// </summary>
        public void Clear()
        {
            data.Clear();
        }
    }
}
