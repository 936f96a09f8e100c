/*
 * Copies the entire contents of a seekable stream into a byte array, whatever its current
 * position, and then restores that position. Data is read into a buffer that doubles whenever it
 * fills. The buffer is trimmed to the exact length at the end.
 */
using System;
using System.IO;

namespace SolriNix.Common
{
    /// <summary>
    /// Helper method(s).
    /// </summary>
    public static class StreamHelper
    {
        #region Public Methods

        /// <summary>
        /// Reads to end.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>The unaltered <paramref name="stream"/>'s  contents as an array.</returns>
        public static byte[] ReadToEnd(this Stream stream)
        {
            long originalPosition = stream.Position;
            // The stream must be seekable. A stream that is not throws on this line, before the
            // try block is entered.
            stream.Position = 0;
            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each read fills only the unused tail of the buffer. The loop ends when Read
                // returns 0.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;
                    // When the buffer is exactly full, one probe byte decides whether to grow it.
                    // For a 5000-byte stream, the probe finds a byte, the buffer doubles to 8192
                    // and the total becomes 4097. For a 4096-byte stream, the probe returns -1,
                    // and the next Read asks for 0 bytes, returns 0 and ends the loop.
                    if (totalBytesRead == readBuffer.Length)
                    {
                        // enlarge if necessary
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            // got extra byte
                            byte[] newBuffer = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, newBuffer, 0, readBuffer.Length);
                            // The probe byte was already taken from the stream, so it must be
                            // stored here or it is lost.
                            Buffer.SetByte(newBuffer, totalBytesRead, (byte)nextByte);
                            readBuffer = newBuffer;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // A 5000-byte result is copied from the 8192-byte buffer into an exact 5000-byte
                // array. A result of exactly 4096 bytes returns the buffer itself, and an empty
                // stream gives an empty array.
                if (readBuffer.Length != totalBytesRead)
                {
                    // shrink if possible
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }

                return buffer;
            }
            finally
            {
                // The position is restored even if reading throws.
                stream.Position = originalPosition;
            }
        }
        #endregion
    }
}
