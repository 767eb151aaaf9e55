using System;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Utils
{
    /// <summary>
    /// CRC-32 of payload bytes, as sent in the tool data and checked on receipt. The algorithm
    /// itself is the one of the System.IO.Hashing package; the 32-bit value is returned as an int.
    /// </summary>
    public static class Crc32
    {
        /// <summary>
        /// The CRC-32 of all of data.
        /// </summary>
        public static int GetCrc32(byte[] data)
        {
            return GetCrc32(data, 0);
        }

        /// <summary>
        /// The CRC-32 of the bytes of data from offset to the end. An offset equal to the length
        /// gives the CRC of no bytes; an offset beyond it throws ArgumentOutOfRangeException.
        /// </summary>
        public static int GetCrc32(byte[] data, int offset)
        {
            uint crc = global::System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, data.Length - offset));
            return unchecked((int)crc);
        }
    }
}
