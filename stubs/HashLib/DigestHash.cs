// Part of the HashLib stand-in: an IHash over a BouncyCastle digest.
using Org.BouncyCastle.Crypto;

namespace HashLib
{
    internal sealed class DigestHash : IHash
    {
        private readonly IDigest digest;

        public DigestHash(IDigest digest)
        {
            this.digest = digest;
        }

        public void Initialize()
        {
            digest.Reset();
        }

        public void TransformBytes(byte[] data)
        {
            digest.BlockUpdate(data, 0, data.Length);
        }

        public void TransformBytes(byte[] data, int index, int length)
        {
            digest.BlockUpdate(data, index, length);
        }

        public HashResult TransformFinal()
        {
            // DoFinal resets the digest, so the next data starts a new hash.
            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return new HashResult(result);
        }
    }
}
