/*
 * Obfuscator leftover: every entry point calls Bootstrap.Reserve first. Nothing needs preparing
 * here, so it does nothing.
 */
namespace Core
{
    internal static class Bootstrap
    {
        internal static void Reserve()
        {
        }
    }
}
