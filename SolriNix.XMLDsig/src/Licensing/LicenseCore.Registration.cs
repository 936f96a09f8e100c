/*
 * Obfuscator leftover: the constructor hands each new instance to t. Nothing is recorded, so the
 * method is declared without a body and the call compiles away.
 */
namespace Licensing
{
    internal abstract partial class LicenseCore
    {
        partial void t(object instance);
    }
}
