/*
 * Enums the DoublePics server and its clients share: how a picture of a similarity search was
 * found, and how the server files integrated databases.
 */

namespace SolriNix.Public.DoublePics.REST.Types
{
    /// <summary>
    /// Stored with the search groups, so the values must keep their order.
    /// </summary>
    public enum HitScope
    {
        UndefinedZero,
        /// <summary>A scan picture that the repository does not hold.</summary>
        TwoEquals,
        /// <summary>A repository picture that the scan does not hold.</summary>
        TwoEquals2,
        /// <summary>A picture held by both scan and repository.</summary>
        TwoEquals3,
        Flippable,
        FlippableIgnoredInThumbDiffMode,
        MATCH_DETECTED_ON_THUMBNAIL,
        Result,
        Intersect,
        BothForeground,
        BothBackground,
        AllServerFiles,
        MainHit,

        MissingInRepo = TwoEquals,
        ExistingInRepo = TwoEquals2,
    }

    public enum ServerOperationMode
    {
        /// <summary>Integrated databases are filed by their folders.</summary>
        FolderBased,
        /// <summary>Integrated databases are filed by the values of integration categories.</summary>
        CategoryBased,
    }
}
