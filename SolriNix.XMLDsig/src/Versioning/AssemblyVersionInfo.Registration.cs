/*
 * Obfuscator leftover: the constructor hands the new instance to RegisterInstance. Nothing is
 * recorded, so the method is declared without a body and the call compiles away.
 */
namespace Versioning
{
    internal partial class AssemblyVersionInfo
    {
        partial void RegisterInstance(object instance);
    }
}
