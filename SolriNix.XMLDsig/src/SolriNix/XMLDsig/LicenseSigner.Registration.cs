/*
 * Obfuscator leftover: the constructor hands the new instance to RegisterInstance. Nothing is
 * recorded, so the method is declared without a body and the call compiles away.
 */
namespace SolriNix.XMLDsig
{
    public sealed partial class LicenseSigner
    {
        partial void RegisterInstance(object instance);
    }
}
