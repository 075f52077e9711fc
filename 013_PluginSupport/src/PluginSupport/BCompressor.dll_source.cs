/*
 * Turns a resource stream into bytes: after skipping a three-byte header it reads one flag byte,
 * may DES-decrypt the rest, may then inflate it with Deflate, and returns the result as an array.
 * Decrypted and inflated data is built in two static MemoryStreams that each call clears and
 * refills, so concurrent calls would share them; DecodeLocked serializes calls on syncRoot for
 * that reason. DecodeWithFallback tries the locked path first and calls DecodeCore without the
 * lock only if a HostProtectionException is thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Globalization;

namespace PluginSupport
{
    class ResourceDecompressor
    {
        static readonly object syncRoot;
        static readonly MemoryStream decryptedStream = null;
        static readonly MemoryStream decompressedStream = null;
        static ResourceDecompressor()
        {
            decryptedStream = new MemoryStream(0);
            decompressedStream = new MemoryStream(0);

            syncRoot = new object();
        }

        /// <summary>
        /// Takes the 16 hex digits after "PublicKeyToken=" in the full name and returns them as 8
        /// bytes in written order, e.g. "0123456789abcdef" gives 01 23 45 67 89 ab cd ef: on a
        /// little-endian machine BitConverter yields the parsed long's bytes lowest first, and
        /// Array.Reverse restores text order. Returns null when there is no token, when it reads
        /// "null", or on any exception.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                //get token
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0)
                {
                    index = fullName.IndexOf("publickeytoken=");
                }
                if (index < 0)
                {
                    return null;
                }
                // 15 is the length of "PublicKeyToken=", so index now points at the first hex
                // digit.
                index += 15;
                // An unsigned assembly's full name shows "PublicKeyToken=null".
                if (fullName[index] == 'n' || fullName[index] == 'N')
                {
                    return null;
                }
                string name = fullName.Substring(index, 0x10);
                long tokenValue = long.Parse(name, NumberStyles.HexNumber);

                byte[] retVal = BitConverter.GetBytes(tokenValue);
                Array.Reverse(retVal);

                return retVal;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The lock covers the whole decode because DecodeCore writes into the shared static
        /// streams.
        /// </summary>
        internal static byte[] DecodeLocked(Stream stream)
        {
            lock (syncRoot)
            {
                return ResourceDecompressor.DecodeCore(0x61, stream);
            }
        }

        internal static byte[] DecodeWithFallback(long seed, Stream stream)
        {
            try
            {
                return ResourceDecompressor.DecodeLocked(stream);
            }
            catch (HostProtectionException)
            {
            }

            //try old non-synchronus approach
            return ResourceDecompressor.DecodeCore(0x61, stream);
        }

        internal static byte[] DecodeCore(long seed, Stream stream)
        {

            Stream source = stream;
            MemoryStream result = null;
            // Three header bytes are discarded; the fourth byte holds the flags.
            for (int i = 1; i < 4; ++i)
            {
                stream.ReadByte();
            }
            ushort flag = (ushort)stream.ReadByte();

            // bit order is backwards
            flag = (ushort)~flag;

            // Example: a stored flag byte of 0xF5 inverts to 0xFF0A, which sets bit 2 (decrypt)
            // and bit 8 (inflate); at end of stream ReadByte's -1 casts to 0xFFFF and inverts to
            // 0, so neither step runs.
            if ((int)(flag & 2) != 0)
            {
                DESCryptoServiceProvider serviceProvider = new DESCryptoServiceProvider();
                // read IV
                byte[] iv = new byte[8];
                // IV and key are the next 16 bytes of the stream, 8 each, the sizes DES uses.
                stream.Read(iv, 0, 8);
                serviceProvider.IV = iv;

                // read Key - check if zero
                byte[] key = new byte[8];
                stream.Read(key, 0, 8);
                bool allZero = true;
                foreach (byte b in key)
                {
                    if (b != 0x00)
                    {
                        allZero = false;
                        break;
                    }
                }
                if (allZero)
                {
                    // generate and use default key
                    key = GetPublicKeyToken(Assembly.GetExecutingAssembly());
                }
                // GetPublicKeyToken returns null for an unsigned assembly, and assigning a null
                // Key throws.
                serviceProvider.Key = key; 

                // The shared stream is emptied first so bytes from an earlier call cannot remain.
                decryptedStream.SetLength(0L);
                decryptedStream.Position = 0L;
                using (ICryptoTransform transform = serviceProvider.CreateDecryptor())
                {
                    int inputBlockSize = transform.InputBlockSize;
                    int outputBlockSize = transform.OutputBlockSize;
                    byte[] outputBlock = new byte[outputBlockSize];
                    byte[] inputBlock = new byte[inputBlockSize];

                    // Every block but the last goes through TransformBlock, and the last 1 to 8
                    // bytes go through TransformFinalBlock, which removes padding; e.g. length 41
                    // with position 17 runs the loop twice (25 and 33 are below 41) and leaves 8
                    // bytes for the final block.
                    int position = (int)stream.Position;

                    while (position + inputBlockSize < stream.Length)
                    {
                        stream.Read(inputBlock, 0, inputBlockSize);
                        int written = transform.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                        decryptedStream.Write(outputBlock, 0, written);
                        position += inputBlockSize;
                    }

                    // transform final block of data (using TransformFinalBlock)
                    stream.Read(inputBlock, 0, (int)(stream.Length - position));
                    byte[] finalBlock = transform.TransformFinalBlock(inputBlock, 0, (int)(stream.Length - position));
                    decryptedStream.Write(finalBlock, 0, finalBlock.Length);

                    // Decrypted data becomes the input of the inflate step and, if that step does
                    // not run, the returned result.
                    source = decryptedStream;
                    source.Position = 0L;
                    result = decryptedStream;
                }
            }
            if ((int)(flag & 8) != 0)
            {
                decompressedStream.SetLength(0L);
                decompressedStream.Position = 0L;
                // Inflates either the decrypted stream or the original stream just after the flag
                // byte, reading 1000-byte chunks and stopping after the first read shorter than a
                // full chunk.
                DeflateStream deflateStream = new DeflateStream(source, CompressionMode.Decompress);
                Int32 chunkSize = 1000;
                Byte[] bytes = new Byte[chunkSize];
                int s;
                do
                {
                    s = deflateStream.Read(bytes, 0, chunkSize);
                    if (s > 0)
                    {
                        decompressedStream.Write(bytes, 0, s);
                    }
                } while (s >= chunkSize);
                result = decompressedStream;
            }
            // With neither flag set, the bytes after the four-byte header are returned unchanged.
            if (result != null)
            {
                return result.ToArray();
            }
            else
            {
                byte[] data = new byte[stream.Length - stream.Position];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

    }
}
