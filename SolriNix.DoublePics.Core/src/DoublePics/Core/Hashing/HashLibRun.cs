/*
 * Hashes one stream with a HashLib hash: every block goes into the hash, and the result is taken
 * once at the end.
 */
using HashLib;
using SolriNix.Common.Hashing;

namespace SolriNix.DoublePics.Core.Hashing
{
    internal sealed class HashLibRun : IHashGenerationRun
    {
        private readonly IHash hash;

        public HashLibRun(IHash hash)
        {
            this.hash = hash;
            hash.Initialize();
        }

        public void StreamTransformBlock(byte[] buffer, int length)
        {
            hash.TransformBytes(buffer, 0, length);
        }

        public byte[] GetStreamResultHash()
        {
            return hash.TransformFinal().GetBytes();
        }

        public void Dispose()
        {
        }
    }
}
