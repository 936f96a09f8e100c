// Stand-in for the Xceed.Zip enumerations the callers use.
namespace Xceed.Zip
{
    public enum EncryptionMethod
    {
        /// <summary>The traditional PKZip encryption.</summary>
        Compatible,
        /// <summary>WinZip AES, with the archive's DefaultEncryptionStrength (128 or 256 bits).</summary>
        WinZipAes,
    }

    /// <summary>The code page of names and comments that are not stored as Unicode.</summary>
    public enum TextEncoding
    {
        /// <summary>The system's ANSI code page.</summary>
        Default,
        /// <summary>The system's OEM code page.</summary>
        OEM,
    }

    public enum UnicodeUsagePolicy
    {
        /// <summary>UTF-8 for names and comments that the text encoding cannot hold.</summary>
        AsNecessary,
        /// <summary>Always the text encoding.</summary>
        Never,
    }
}
