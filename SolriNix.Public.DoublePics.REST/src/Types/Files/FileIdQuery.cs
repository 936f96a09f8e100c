/*
 * Asks the server for the ids of the files that a filter (a filter definition, as XML text)
 * selects, optionally only those in one folder.
 */
namespace SolriNix.Public.DoublePics.REST.Types.Files
{
    public class FileIdQuery
    {
        /// <summary>
        /// Null, or a definition without conditions, selects every file.
        /// </summary>
        public string Filter { get; set; }

        public long? FolderId { get; set; }
    }
}
