/*
 * The base of media whose folders are Xceed folders (zip archives, placeholders, ...).
 */
using System;

namespace SolriNix.VirtualFileSystem.Interop.Xceed
{
    public abstract class XceedVfsMedium : IVfsMedium
    {
        public abstract IVfsFolder RootFolder { get; }

        public abstract bool Equals(IVfsMedium other);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
