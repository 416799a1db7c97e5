namespace ClientIPC.PacketWrapper
{
    /// <summary>
    /// One packet: a head followed by its body.
    /// </summary>
    public class PacketMessage
    {
        /// <summary>
        /// The body, without the head.
        /// </summary>
        public byte[] MsgContent;
        /// <summary>
        /// The head's bytes followed by the body, as written to the stream.
        /// </summary>
        public byte[] RawData;
        public int Length { get { return RawData.Length; } }

        public PacketMessage(PacketHead head, byte[] body)
        {
            MsgContent = body;
            RawData = new byte[PacketHead.HEAD_SIZE + body.Length];
            head.ToBytes().CopyTo(RawData, 0);
            body.CopyTo(RawData, PacketHead.HEAD_SIZE);
        }
    }
}
