/*
 * Computes the 512-bit Whirlpool hash.
 */
using SolriNix.Common.Hashing;
using HashLib;

namespace SolriNix.DoublePics.Core.Hashing
{
    public sealed class WhirlpoolGenerator : IHashGenerator
    {
        public string Acronym => "Whirlpool";

        /// <summary>
        /// Whirlpool's digest length in bits, the same as Keccak512Generator's.
        /// </summary>
        public int Bits => 512;

        public IHashGenerationRun InitializeStreamTransform()
        {
            // Each call makes a new HashLibRun around a new Whirlpool hash, so each hashed stream
            // has its own state.
            return new HashLibRun(HashFactory.Crypto.CreateWhirlpool());
        }
    }
}
