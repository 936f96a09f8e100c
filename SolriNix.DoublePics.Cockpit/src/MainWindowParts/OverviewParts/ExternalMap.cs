/*
 * Lists three external map services: Google Maps, Bing bird's eye and Flickr nearby.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.OverviewParts {
  public enum ExternalMap {
    GoogleMaps,
    BingMapsBirdsEye,
    FlickrNearby,
  }
}
