using System;
using SolriNix.DoublePics.StoreModel.Helpers;


namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>base class of the special purpose users</summary>
    public abstract class SpecialPurposeUser : User
    {
        /// <summary>for use by Entity Framework and DbSet&lt;T&gt;.Create() only</summary>
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        internal SpecialPurposeUser() { }
    }
}
