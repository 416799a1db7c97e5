using System;

namespace ClientIPC
{
    public static class IPCUtils
    {
        /// <summary>
        /// The current time in milliseconds since the Unix epoch.
        /// </summary>
        public static long GetTimeStampMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
