// Stand-in for HashLib's IHash: an incremental hash (the members the callers use).
namespace HashLib
{
    public interface IHash
    {
        /// <summary>Starts a new hash, dropping all data given so far.</summary>
        void Initialize();

        void TransformBytes(byte[] data);

        void TransformBytes(byte[] data, int index, int length);

        /// <summary>Ends the hash and returns its result; the instance starts anew afterwards.</summary>
        HashResult TransformFinal();
    }
}
