using System;

namespace Proxy.Mono.Utility
{
    /// <summary>
    /// Little-endian readers; offset must leave room for 2 or 4 bytes or indexing throws.
    /// </summary>
    public class WireUtilities
    {  
        /// <summary>
        /// Reads 2 bytes at offset in a byte array as a WORD
        /// </summary>
        /// <param name="buffer">byte array</param>
        /// <param name="offset">array index</param>
        /// <returns>referenced wire data [offset + 1] [offset]</returns>
        public static UInt16 ReadWordData(byte[] buffer, int offset)
        {
            UInt16 w;

            // Example: bytes 0x34,0x12 give 0x1234.
            w = (UInt16)(buffer[offset + 0] + (buffer[offset + 1] << 8));

            return w;
        }

        /// <summary>
        /// Reads 4 bytes at offset in a byte array as a DWORD
        /// </summary>
        /// <param name="buffer">byte array</param>
        /// <param name="offset">array index</param>
        /// <returns>referenced wire data [offset + 3] [offset + 2] [offset + 1] [offset]</returns>
        public static UInt32 ReadDWordData(byte[] buffer, int offset)
        {
            UInt32 w;

            // Byte 3 is shifted as int; values 0x80 and above make a negative int that the cast
            // turns back into the right high bits. Example: 78 56 34 12 gives 0x12345678.
            w = (UInt32)buffer[offset + 0] 
                + (UInt32)(buffer[offset + 1] << 8) 
                + (UInt32)(buffer[offset + 2] << 16) 
                + (UInt32)(buffer[offset + 3] << 24);

            return w;
        }
    }
}
