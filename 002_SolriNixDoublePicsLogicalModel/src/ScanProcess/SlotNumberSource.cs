/*
 * Tells whether a slot number refers to an image or a thumb.
 */
namespace SolriNix.DoublePics.LogicalModel.ScanProcess
{
  public enum SlotNumberSource
  {
    Image,
    Thumb
  }
}
