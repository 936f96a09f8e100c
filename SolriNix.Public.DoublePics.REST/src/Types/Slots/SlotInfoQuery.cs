/*
 * Asks the server for the slot details of files by id, optionally only those in one folder.
 */
using System.Collections.Generic;

namespace SolriNix.Public.DoublePics.REST.Types.Slots
{
    public class SlotInfoQuery
    {
        public List<long> FileIds { get; set; }

        public long? FolderId { get; set; }
    }
}
