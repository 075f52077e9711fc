/*
 * Loads a byte table once, in the static constructor, from a manifest resource of this assembly
 * and reads length-prefixed UTF-16 strings out of it by byte offset. The resource name is kept
 * base64-encoded and turned back into UTF-8 text before the lookup, and the stream is passed
 * through ResourceDecompressor.DecodeWithFallback. Each string starts with a big-endian length of
 * one, two or four bytes, chosen by the top two bits of its first byte.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace PluginSupport
{
    internal class EncodedStringTable
    {
        internal static readonly byte[] StringTable;
        static EncodedStringTable()
        {
            if (StringTable == null)
            {
                string resourceName = "UGx1Z2lucy5JbnRlcm5ldEV4cGxvcmVyMTAk";
                byte[] nameBytes = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);

                Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                StringTable = ResourceDecompressor.DecodeWithFallback(0x61, resourceStream);
            }
        }
        internal static string ReadEncodedString(int index)
        {
            int length = 0;
            // Top bits 10 give a 14-bit length in two bytes, e.g. 0x81 0x02 gives (1 << 8) | 2 =
            // 258; bits 11 give 30 bits in four bytes; bits 00 or 01 make the byte itself, 0 to
            // 127, the length.
            switch (StringTable[index] & 0xC0)
            {
                case 0x80: //10..
                    length = ((int)StringTable[index] & ~0x80) << 8;
                    length |= (int)StringTable[index + 1];
                    index += 2;
                    break;

                case 0xC0: //11..
                    length = ((int)StringTable[index] & ~0xC0) << 24;
                    length |= ((int)StringTable[index + 1]) << 16;
                    length |= ((int)StringTable[index + 2]) << 8;
                    length |= (int)StringTable[index + 3];
                    index += 4;
                    break;

                default: //0...
                    length = StringTable[index++];
                    break;
            }
            // The length counts bytes, not characters, so a string of n UTF-16 characters is
            // stored with length 2n; a length of zero yields the empty string.
            if (length < 1)
            {
                return string.Empty;
            }

            var res = Encoding.Unicode.GetString(StringTable, index, length);
            // Interning makes repeated reads of the same entry return one shared instance.
            return string.Intern(res);
        }     
    }
}
