/*
 * Holds the latest hash: each HashJob gets the shared generator and SetHash as its callback, so
 * CurrentHash is whatever value a job last delivered.
 */
using SolriNix.Common.Hashing;

namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
    public sealed class HashValueStorage
    {
        private readonly IHashGenerator hashGen;
        public byte[] CurrentHash { get; private set; }

        public HashValueStorage(IHashGenerator hashGen)
        {
            this.hashGen = hashGen;
        }

        public HashJob CreateHashJob() { return new HashJob(hashGen, SetHash); }

        private void SetHash(byte[] value)
        {
            CurrentHash = value;
        }
    }
}
