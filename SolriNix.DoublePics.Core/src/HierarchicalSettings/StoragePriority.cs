/*
 * Holds only an enum and no logic: four members each name a folder for a settings file, and the
 * last names no folder at all, so that choice means the built-in default value is used instead of
 * a file.
 */
namespace SolriNix.HierarchicalSettings {
    /// <summary>
    /// No explicit values are given, so the members are numbered 0 to 4 in declaration order;
    /// LocalUserAppData is 0 and is therefore also default(StoragePriority), and reordering or
    /// inserting members changes the number behind any value already stored or compared as an
    /// integer.
    /// </summary>
    public enum StoragePriority {
        /// <summary>
        ///     The file will be saved in <see cref="System.Environment.SpecialFolder.LocalApplicationData">Local AppData
        ///     folder</see> and is therefore suitable for local program data of the current user on this computer.
        /// </summary>
        LocalUserAppData,

        /// <summary>
        ///     The file is stored in <see cref="System.Environment.SpecialFolder.ApplicationData">Roaming AppData folder</see> and is therefore intended
        ///     for data that should be available to different computers of the same user.
        /// </summary>
        RoamingUserAppData,

        /// <summary>
        ///     The file is stored in the executable application folder and is therefore intended for data that should be
        ///     available to different computers with file access to that folder.
        ///     <para>
        ///         The program should be able to write to the folder. If in doubt, do not use this storage but (if
        ///         necessary) <see cref="MachineAllUsersAppData" />
        ///     </para>
        /// </summary>
        ExeFolder,

        /// <summary>
        ///     The file will be saved in the <see cref="System.Environment.SpecialFolder.CommonApplicationData">all user
        ///     visible application folder</see> , so it is suitable for data that should only be available to the computer and
        ///     all users on the computer.
        /// </summary>
        MachineAllUsersAppData,

        /// <summary>
        ///     The file is <strong>NOT</strong> stored permanently; the internal default value is used instead.
        /// </summary>
        DefaultValueFallback
    }
}
