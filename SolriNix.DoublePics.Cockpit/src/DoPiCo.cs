/*
 * Names three kinds of change: hit list, settings and dock window activation.
 */
namespace SolriNix.DoublePics.Cockpit {
  public enum DoPiCo {
    HitsListChange,
    Settings,
    DockWindowActivated
  }
}
