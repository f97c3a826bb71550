/*
 * Frames text messages over a Stream: each message is a 4-byte Int32 length followed by that many
 * UTF-8 bytes. The synchronous class both writes and reads frames, and the async class reads them.
 * Readers reject any length outside 0..maxBytes before allocating a buffer. BitConverter uses the
 * machine's byte order, so both ends must share it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telreria.Shared
{
    internal static class Io
    {
        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes
        /// arrive. A return of 0 means the stream ended early and throws EndOfStreamException. A
        /// count of 0 returns at once.
        /// </summary>
        public static void ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int off = offset;
            int remaining = count;
            while (remaining > 0)
            {
                int n = s.Read(buf, off, remaining);
                if (n <= 0) throw new EndOfStreamException();
                off += n;
                remaining -= n;
            }
        }

        public static void ReadExact(Stream s, byte[] buf)
        {
            ReadExact(s, buf, 0, buf.Length);
        }

        public static int ReadInt32(Stream s)
        {
            var b = new byte[4];
            ReadExact(s, b, 0, 4);
            return BitConverter.ToInt32(b, 0);
        }

        public static void WriteInt32(Stream s, int v)
        {
            var b = BitConverter.GetBytes(v);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// For example, the prefix 5 followed by the bytes "hello" gives "hello". The length is
        /// checked before allocating, so a corrupt prefix cannot request a huge buffer. With a
        /// maxBytes of 0, only empty strings are accepted.
        /// </summary>
        public static string ReadUtf8(Stream s, int maxBytes)
        {
            int len = ReadInt32(s);
            if (len < 0 || len > maxBytes) throw new IOException("Invalid length.");
            var buf = new byte[len];
            ReadExact(s, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Null is sent as an empty string with length 0. The size check runs before anything is
        /// written, so an oversized payload leaves no partial frame. Flush pushes the frame out at
        /// once.
        /// </summary>
        public static void WriteUtf8(Stream s, string text, int maxBytes)
        {
            var buf = Encoding.UTF8.GetBytes(text ?? "");
            if (buf.Length > maxBytes)
                throw new ArgumentException("Payload too large (>" + maxBytes + " bytes).");
            WriteInt32(s, buf.Length);
            s.Write(buf, 0, buf.Length);
            s.Flush();
        }
    }

    /// <summary>
    /// Async variants for server sides
    /// </summary>
    internal static class IoAsync
    {
        public static async Task ReadExactAsync(Stream s, byte[] buf, int offset, int count, CancellationToken ct)
        {
            int off = offset;
            int remaining = count;
            while (remaining > 0)
            {
                // The token is passed to every read, so cancelling stops the wait for the next
                // chunk.
                int n = await s.ReadAsync(buf, off, remaining, ct).ConfigureAwait(false);
                if (n <= 0) throw new EndOfStreamException();
                off += n;
                remaining -= n;
            }
        }

        public static Task ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
            => ReadExactAsync(s, buf, 0, buf.Length, ct);

        public static async Task<int> ReadInt32Async(Stream s, CancellationToken ct)
        {
            var b = new byte[4];
            await ReadExactAsync(s, b, 0, 4, ct).ConfigureAwait(false);
            return BitConverter.ToInt32(b, 0);
        }

        /// <summary>
        /// Applies the same length rule as ReadUtf8, checked before the buffer is allocated.
        /// </summary>
        public static async Task<string> ReadUtf8Async(Stream s, int maxBytes, CancellationToken ct)
        {
            int len = await ReadInt32Async(s, ct).ConfigureAwait(false);
            if (len < 0 || len > maxBytes) throw new IOException("Invalid length.");
            var buf = new byte[len];
            await ReadExactAsync(s, buf, 0, len, ct).ConfigureAwait(false);
            return Encoding.UTF8.GetString(buf);
        }
    }
}
