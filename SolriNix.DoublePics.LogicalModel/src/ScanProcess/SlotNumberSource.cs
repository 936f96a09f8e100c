/*
 * Tells whether a slot number refers to an image or a thumb.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  public enum SlotNumberSource
  {
    Image,
    Thumb,

    // names the callers use
    AutoIncrementPositive = Image,
    Create = Image,
    ThumbsicClientContext = Thumb
  }
}
