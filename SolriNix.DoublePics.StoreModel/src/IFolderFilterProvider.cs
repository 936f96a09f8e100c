using System;
using System.Linq.Expressions;


namespace SolriNix.DoublePics.StoreModel
{
    /// <summary>üblicherweise wird im kontext von DbSet.WhereFolders genutzt und ist implementiert von DoublePicsEntities und Folder</summary>
    public interface IFolderFilterProvider
    {
        /// <summary>true only if DoublePicsEntities is the provider, false if <see cref="Folder"/> provides the filter</summary>
        bool IsEntireDb { get; }
        /// <summary>liefert den Filter-Ausdruck für Folders, wahlweise rekursiv</summary>
        Expression<Func<Folder, bool>> GetFolderFilter(bool recursive);
    } // interface
} // namespace
