/*
 * Sets up state shared by license checks: type initialization starts the machine-fingerprint
 * collection on a background task and obtains a logger. Both constructors call InitializeRuntime
 * first, so Bootstrap.Reserve runs before anything else.
 */
using System.Runtime.CompilerServices;

namespace Licensing
{
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    using aa;
    using Core;

    using NLog;

    /// <content>
    ///    Implementation of this instance.
    /// </content>
    internal abstract partial class LicenseCore
    {
        protected static readonly Task<string> LicenseTask;
        protected static readonly Logger Logger;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RSACryptoServiceProvider CreateRsaProvider()
        {
            // The 384-bit size is only the starting key, because FromXmlString replaces it with
            // the key read from XML. On failure the provider is disposed and the error rethrown;
            // on success the caller owns disposal.
            var rsa = new RSACryptoServiceProvider(384);
            try
            {
                rsa.FromXmlString(StringResolver.ih(232));
            }
            catch
            {
                rsa.Dispose();
                throw;
            }
            return rsa;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected LicenseCore()
        {
            InitializeRuntime();
            t(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicenseCore()
        {
            InitializeRuntime();
            LicenseTask = Task.Factory.StartNew<string>(SystemInfoCollector.CollectLicenseInfo);
            Logger = LogManager.GetLogger(StringResolver.ih(236));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeRuntime()
        {
            Bootstrap.Reserve();
        }
    }
}
