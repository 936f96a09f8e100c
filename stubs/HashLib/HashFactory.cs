// Stand-in for HashLib's HashFactory: creates the hashes the callers use, each handed on to a
// BouncyCastle digest.
using Org.BouncyCastle.Crypto.Digests;

namespace HashLib
{
    public static class HashFactory
    {
        public static class Crypto
        {
            public static IHash CreateMD4()
            {
                return new DigestHash(new MD4Digest());
            }

            public static IHash CreateWhirlpool()
            {
                return new DigestHash(new WhirlpoolDigest());
            }

            public static class SHA3
            {
                /// <summary>
                /// The original Keccak-512 (padding byte 0x01), not the later FIPS 202 SHA3-512.
                /// </summary>
                public static IHash CreateKeccak512()
                {
                    return new DigestHash(new KeccakDigest(512));
                }
            }
        }
    }
}
