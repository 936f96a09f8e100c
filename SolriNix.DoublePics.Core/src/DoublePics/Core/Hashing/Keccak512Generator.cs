/*
 * Computes the original Keccak-512 hash (as submitted to the SHA-3 contest, before FIPS 202
 * changed the padding), which names the entries of the hash tree storage.
 */
using SolriNix.Common.Hashing;
using HashLib;

namespace SolriNix.DoublePics.Core.Hashing
{
    public sealed class Keccak512Generator : IHashGenerator
    {
        public string Acronym => "Keccak-512";

        public int Bits => 512;

        public IHashGenerationRun InitializeStreamTransform()
        {
            return new HashLibRun(HashFactory.Crypto.SHA3.CreateKeccak512());
        }
    }
}
