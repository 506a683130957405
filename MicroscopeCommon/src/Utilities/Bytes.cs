/*
 * Supplies line-ending byte sequences and joins two byte arrays, for building messages sent over
 * byte streams.
 */
using System;

namespace MicroscopeCommon.Utilities
{
    public static class Bytes
    {
        /// <summary>
        /// Each access returns a new array, so a caller that changes one cannot affect later uses.
        /// </summary>
        public static byte[] CRLF => new byte[] { 13, 10 };

        public static byte[] CR => new byte[] { 13 };

        public static byte[] LF => new byte[] { 10 };

        /// <summary>
        /// For example, Combine([1,2], CRLF) returns [1,2,13,10]; a null array throws when its
        /// Length is read.
        /// </summary>
        public static byte[] Combine(byte[] array1, byte[] array2)
        {
            byte[] comb = new byte[array1.Length + array2.Length];
            Buffer.BlockCopy(array1, 0, comb, 0, array1.Length);
            Buffer.BlockCopy(array2, 0, comb, array1.Length, array2.Length);
            return comb;
        }
    }
}
