/*
 * Byte-level helpers for framing and checking packets. MakeLBusPacket inserts a length byte and
 * appends an XOR checksum; XorCSValid and IntelCSValid test XOR and 8-bit additive checksums.
 * StripResponse optionally checks the additive sum, then drops a three-byte head and a one-byte
 * tail. ArrayIndexOf finds a byte pattern with a Knuth-Morris-Pratt search over the table that
 * computeFailure builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HardwareUtility
{
    internal class CommonMethods
    {
        /// <summary>
        /// The length is data.Length before insertion, truncated to a byte. For example,
        /// {0x10,0x20} becomes {0x10,0x02,0x20} and then gains 0x10^0x02^0x20 = 0x32. An empty
        /// array throws, because Insert(1) needs at least one element.
        /// </summary>
        internal static byte[] MakeLBusPacket(byte[] data)
        {
            List<byte> result = new List<byte>(data);
            result.Insert(1, (byte)data.Length);
            return AddXorCS(result.ToArray());
        }
        /// <summary>
        /// XOR-ing every byte of the result, checksum included, gives zero, which is exactly what
        /// XorCSValid tests.
        /// </summary>
        internal static byte[] AddXorCS(byte[] data)
        {
            byte[] result = new byte[data.Length + 1];
            byte x = 0;
            foreach (byte b in data) x ^= b;
            data.CopyTo(result, 0);
            result[result.Length - 1] = x;
            return result;
        }
        internal static bool XorCSValid(byte[] data)
        {
            byte x = 0;
            foreach (byte b in data) x ^= b;
            return (x == 0);
        }
        /// <summary>
        /// Byte addition wraps modulo 256, so {0x01,0xFF} is valid. Like XorCSValid, an empty array
        /// passes.
        /// </summary>
        public static bool IntelCSValid(byte[] data)
        {
            byte x = 0;
            foreach (byte b in data) x += b;
            return (x == 0);
        }
        /// <summary>
        /// When the first byte is not in ValidWraps, no check is made. An empty array throws
        /// IndexOutOfRange at response[0]. Fewer than four bytes give a negative Take count, which
        /// yields an empty result.
        /// </summary>
        internal static byte[] StripResponse(byte[] response)
        {
            if (Array.IndexOf(CommonConstants.ValidWraps, response[0]) > -1)
            {
                byte x = 0;
                foreach (byte b in response) x += b;
                if (x != 0) throw new InvalidOperationException();
            }
            return response.Skip(3).Take(response.Length - 4).ToArray();
        }
        /// <summary>
        /// Returns the start of the first match or -1. For pattern {1,2} in data {0,1,2} it returns
        /// 1. An empty pattern throws when data is non-empty, since pattern[0] is read.
        /// </summary>
        public static int ArrayIndexOf(byte[] data, byte[] pattern)
        {
            int[] failure = computeFailure(pattern);

            int j = 0;

            for (int i = 0; i < data.Length; i++)
            {
                while (j > 0 && pattern[j] != data[i])
                {
                    j = failure[j - 1];
                }
                if (pattern[j] == data[i])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i - pattern.Length + 1;
                }
            }
            return -1;
        }
        /// <summary>
        /// failure[i] is the length of the longest proper prefix of pattern[0..i] that is also its
        /// suffix. For example, {1,1,2,1,1} gives {0,1,0,1,2}. On a mismatch the search falls back
        /// to that length instead of rescanning data.
        /// </summary>
        private static int[] computeFailure(byte[] pattern)
        {
            int[] failure = new int[pattern.Length];

            int j = 0;
            for (int i = 1; i < pattern.Length; i++)
            {
                while (j > 0 && pattern[j] != pattern[i])
                {
                    j = failure[j - 1];
                }
                if (pattern[j] == pattern[i])
                {
                    j++;
                }
                failure[i] = j;
            }

            return failure;
        }
    }
}
