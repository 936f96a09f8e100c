/*
 * Enumerates how a catalogued item's presence on the file system was classified.
 */
namespace SolriNix.DoublePics.LogicalModel
{
  public enum FileSystemExistence
  {
    Unknown = 0,
    Missing = 1,
    Exists = 2,
    Disconnected = 3,
    UncheckableVirtual = 4,
    Server = 5,
    NoParser = 6,
    Removed = 7,

    // names the callers use
    NotQueried = Unknown,
    Pending = Unknown,
    DoesExist = Exists,
    Present = Exists,
    Gone = Missing,
    None = Missing,
    Unavailable = NoParser
  }
}
