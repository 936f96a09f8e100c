// Stand-in for HashLib's HashResult: the bytes of a finished hash.
namespace HashLib
{
    public class HashResult
    {
        private readonly byte[] hash;

        public HashResult(byte[] hash)
        {
            this.hash = hash;
        }

        public byte[] GetBytes()
        {
            return (byte[])hash.Clone();
        }
    }
}
