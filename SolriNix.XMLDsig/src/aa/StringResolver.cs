/*
 * The obfuscator's string table of this library (version texts, the licence public key, the
 * fingerprint sources, log texts) is not part of the source tree. Its strings stay hidden: this
 * stand-in resolves nothing and gives an empty string for every index, so no licence key can be
 * read and no licence validates. (Empty rather than null or an exception, because the type
 * initializer of LicenseCore names its logger with it, and NLog refuses a null name.)
 */
namespace aa
{
    internal static class StringResolver
    {
        internal static string ih(int index)
        {
            return string.Empty;
        }
    }
}
