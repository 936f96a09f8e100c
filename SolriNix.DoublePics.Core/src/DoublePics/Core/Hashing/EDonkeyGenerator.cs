/*
 * Computes an eD2k hash. The input is cut into chunks of 9728000 bytes and each chunk gets an MD4
 * digest. With one chunk, that digest is the result; with several, the digests are concatenated
 * and hashed again with MD4. Each Run holds the state of one stream and must receive all blocks
 * before the result is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolriNix.Common;
using HashLib;

namespace SolriNix.DoublePics.Core.Hashing
{
    public sealed class EDonkeyGenerator : Common.Hashing.IHashGenerator
    {
        public string Acronym => "eD2k";

        public int Bits => 128;

        public Common.Hashing.IHashGenerationRun InitializeStreamTransform()
        {
            return new Run();
        }

        private sealed class Run : Common.Hashing.IHashGenerationRun, IDisposable
        {
            private const int ChunkSize = 9728000;

            private int bytesInCurrentChunk;

            /// <summary>
            /// Holds the MD4 instance over the current everlasting chunk
            /// </summary>
            private IHash md4 = HashFactory.Crypto.CreateMD4();

            /// <summary>
            /// Holds the fully hashed chunks (as binary byte[])
            /// </summary>
            private List<byte[]> chunks = new List<byte[]>();

            public Run()
            {
                md4.Initialize();
            }

            public void Dispose()
            {
                DisposableHelpers.DisposeIfDisposableAndSetNull(ref md4);
                chunks?.Clear();
                chunks = null;
            }

            public void StreamTransformBlock(byte[] buffer, int length)
            {
                if (length == 0) return;

                var ofs = 0;

                // note: we abstain from splitting this as the MD4 instance doesn't care...
                do
                {
                    // The input is split at chunk borders: with 9727000 bytes already in the chunk
                    // and a 3000-byte block, 1000 bytes complete the chunk, AddChunk stores its
                    // digest, and the remaining 2000 start the next chunk.
                    var space = ChunkSize - bytesInCurrentChunk;
                    var add = Math.Min(length - ofs, space);
                    md4.TransformBytes(buffer, ofs, add);
                    ofs += add;
                    bytesInCurrentChunk += add;
                    if (bytesInCurrentChunk == ChunkSize)
                        AddChunk();
                } while (ofs < length);
            }

            public byte[] GetStreamResultHash()
            {
                // The last, possibly partial chunk is always closed, even when empty. Empty input
                // yields the MD4 of no bytes, and input that is an exact multiple of the chunk
                // size gains one extra empty-chunk digest.
                AddChunk();

                if (chunks.Count == 1) return chunks.Single();

                md4.Initialize();
                foreach (var chunk in chunks)
                    md4.TransformBytes(chunk);
                return md4.TransformFinal().GetBytes();
            }

            private void AddChunk()
            {
                var hashResult = md4.TransformFinal();
                bytesInCurrentChunk = 0;
                chunks.Add(hashResult.GetBytes());
            }
        }
    }
}
