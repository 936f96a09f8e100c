/*
 * Position of a hash within its recorded history, or none yet.
 */
namespace SolriNix.DoublePics.LogicalModel
{
  public enum HashHistoryState
  {
    NoHistoryYet = 0,

    Oldest = 1,
    InTheMiddle = 2,
    Newest = 3
  }
}
