/*
 * Plots the GPS position of the file bound to the map's DataContext as a single pushpin, turning
 * the map to the photo's direction when one is recorded. The pin is redrawn on load, when the tool
 * window becomes selected, and on DataContext changes while loaded and selected. At start-up the
 * map tries to centre on the machine's own position through the Windows Runtime. Commands open the
 * current map centre on external map sites, and two converters format coordinates and show
 * elements only from a given zoom level.
 */
namespace SolriNix.DoublePics.Cockpit.MainWindowParts.OverviewParts
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using ActiproSoftware.Windows.Controls.Docking;
    using AppState;
    using Cockpit;
    using Microsoft.Maps.MapControl.WPF;
    using NLog;
    using StoreModel;
    using WPF.Controls.EventDrivenConverter;

    // ReSharper disable once RedundantExtendsListEntry
    public partial class PartBingMaps : ToolWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public PartBingMaps()
        {
            // Set before InitializeComponent so the HTTPS choice is already in effect when the map
            // declared in markup is created.
            Map.UseHttps = true;

            this.InitializeComponent();
        }

        #region Events overrides

        protected override void OnIsSelectedChanged()
        {
            base.OnIsSelectedChanged();
            // DataContext changes are skipped while the window is not selected, so the pin is
            // brought up to date here when it becomes selected.
            ApplyCoordinates();
        }

        #endregion

        private static async Task<Location> GetMachineLocationUsingWinRT()
        {
            var locator = new Windows.Devices.Geolocation.Geolocator();
            // Any failure here, such as a denied or unavailable location service, reaches the
            // caller, which catches it.
            var pos = await locator.GetGeopositionAsync();
            return new Location(pos.Coordinate.Latitude, pos.Coordinate.Longitude);
        }

        private void Map_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsLoaded && this.IsSelected)
            {
                ApplyCoordinates();
            }
        }

        private void ApplyCoordinates()
        {
            // Cleared first, so a file without GPS data leaves the map with no pin at all.
            this.currentLayer.Children.Clear();
            var metadata = ((FileInformation) this.map.DataContext)?.Slot?.Metadata;
            // With no FileInformation, slot or metadata, or with either coordinate missing, the
            // method returns with an empty layer.
            if (metadata?.GpsLatitude == null || metadata?.GpsLongitude == null)
            {
                return;
            }

            var location = new Location(metadata.GpsLatitude.GetValueOrDefault(),
                metadata.GpsLongitude.GetValueOrDefault());
            logger.Trace("setting MAP to new location: {0}", location);
            if (metadata.GpsDirection != null)
            {
                var heading = metadata.GpsDirection.Value;
                // Trace example: a direction of 90 gives a map heading of 270, and a direction of
                // 0 gives 360.
                var mapHeading = 360.0 - heading;
                logger.Trace("  including direction: {0:n1}° (set map heading to: {1:n1})", heading, mapHeading);
                this.map.SetView(location, this.map.ZoomLevel, mapHeading);
            }
            else
            {
                // The current zoom level is kept in both branches; only the centre, and the
                // heading when known, change.
                this.map.SetView(location, this.map.ZoomLevel);
            }

            this.currentLayer.Children.Add(new Pushpin{Location = location});
        }

        private void Compass_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Turns back to north by the shorter way: a heading of 300 animates to 360, a heading
            // of 100 to 0.
            AnimateHeadingTo(this.map.Heading > 180 ? 360.0 : 0.0, TimeSpan.FromSeconds(0.5));
        }

        private void AnimateHeadingTo(double newHeading, TimeSpan duration)
        {
            var animation = new DoubleAnimation(newHeading, new Duration(duration), FillBehavior.Stop);
            animation.Freeze();
            // SnapshotAndReplace starts from the heading as currently shown and replaces any
            // heading animation that is still running.
            this.map.BeginAnimation(MapCore.HeadingProperty, animation, HandoffBehavior.SnapshotAndReplace);
        }

        private void CoordinateConv_OnConverting(object sender, ConverterEventArgs e)
        {
            var s = e.Parameter as string;
            // The parameter must be a two-character string whose characters are passed separately
            // to the formatter; any other input leaves e.Result untouched.
            if (!(e.Value is double) || s == null || s.Length != 2)
            {
                return;
            }

            var valueInBaseMinutes = (double) e.Value;
            e.Result = StoreModel.ImageMetadata.BuildCoordinateString(valueInBaseMinutes, s[0], s[1]);
        }

        private void ZoomLevelToVisibilityConv_OnConverting(object sender, ConverterEventArgs e)
        {
            if (!(e.Value is double))
            {
                return;
            }

            var zoom = (double) e.Value;
            var minimumZoom = Convert.ToDouble(e.Parameter);
            e.Result = zoom >= minimumZoom ? Visibility.Visible : Visibility.Hidden;
        }

        private void PartBingMaps_OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyCoordinates();
        }

        #region Event handling

        private void MapLoadingError(object sender, LoadingErrorEventArgs e)
        {
            logger.Warn(e.LoadingException, "map_LoadingError: {0}", e.LoadingException.Message);
            // The exception is captured before the lambda and shown in the error element through
            // the dispatcher; marking it handled stops it from being handled any further.
            var ex = e.LoadingException;
            e.Handled = true;
            this.Dispatcher.InvokeAsync(() => this.error.Content = ex);
        }

        private void MapModeChanged(object sender, MapEventArgs e)
        {
            logger.Trace("map_ModeChanged: {0}", this.map.Mode);
        }


        private void GotoCommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.Parameter is ExternalMap;
        }

        private void GotoCommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var mapType = (ExternalMap) e.Parameter;
            switch (mapType)
            {
                case ExternalMap.GoogleMaps:
                case ExternalMap.BingMapsBirdsEye:
                case ExternalMap.FlickrNearby:
                    var mapUri = this.BuildExternalMapUri(mapType);
                    // A null or empty result means no folder controller is bound, so nothing is
                    // opened.
                    if (!String.IsNullOrEmpty(mapUri))
                    {
                        // The finished address is escaped once more as a whole and handed to the
                        // operating system, which opens it with the default handler.
                        System.Diagnostics.Process.Start(Uri.EscapeUriString(mapUri));
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        private string BuildExternalMapUri(ExternalMap mapType)
        {
            // The invariant culture gives dots as decimal separators in the query, whatever the
            // user's locale.
            var ci = CultureInfo.InvariantCulture;
            var folderController = (FolderTreeController) this.DataContext;
            if (folderController == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            var c = this.map.Center;
            switch (mapType)
            {
                case ExternalMap.GoogleMaps:
                    // With n5 the coordinates get five decimals, and n0 rounds the zoom, so a zoom
                    // of 12.6 becomes z=13.
                    sb.AppendFormat(ci, "https://maps.google.com/?ll={0:n5},{1:n5}&z={2:n0}&t=h"
                        , c.Latitude
                        , c.Longitude
                        , this.map.ZoomLevel);
                    break;
                case ExternalMap.FlickrNearby:
                    sb.AppendFormat(ci, "https://www.flickr.com/nearby/{0:n5},{1:n5}"
                        , c.Latitude
                        , c.Longitude);
                    break;
                case ExternalMap.BingMapsBirdsEye:
                    sb.AppendFormat(ci, "https://www.bing.com/maps/?cp={0:n5}~{1:n5}&style=b&lvl=16"
                        , c.Latitude
                        , c.Longitude);
                    var files =
                        from FileInformation fi in (ObservableCollection<object>) folderController.MultiSelection
                        where fi.Slot?.Metadata != null && fi.Slot.Metadata.GpsLatitude != null && fi.Slot.Metadata.GpsLongitude != null
                        select fi;
                    var initialLength = sb.Length;
                    // At most ten files become points. The first is prefixed with "&sp=" and the
                    // others with "~", giving for example
                    // "&sp=point.1.00000_2.00000_a.jpg~point.…".
                    foreach (var file in files.Take(10))
                    {
                        var md = file.Slot.Metadata;
                        sb.Append(sb.Length == initialLength ? "&sp=" : "~");
                        sb.AppendFormat(ci, "point.{0:n5}_{1:n5}_{2}",
                                md.GpsLatitude.GetValueOrDefault(),
                                md.GpsLongitude.GetValueOrDefault(),
                                Uri.EscapeDataString(file.NormalizedName)
                                    .Replace("~", "%7E")
                                    .Replace("_", "%5F")
                            );
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mapType));
            }

            return sb.ToString();
        }

        /// <summary>
        /// An async void event handler, so every exception is caught inside it; otherwise it would
        /// not reach any caller.
        /// </summary>
        private async void Map_OnInitialized(object sender, EventArgs e)
        {
            try
            {
                // move map center onto current location
                this.map.Center = await GetMachineLocationUsingWinRT();
            }
            catch (TypeLoadException ex) when (ex.TypeName == "Windows.Devices.Geolocation.Geolocator" || ex.TypeName == "Windows.Devices.Geolocation.Geoposition")
            {
                // no geo-location service in OS
                logger.Debug(ex);
            }
            catch (Exception ex)
            {
                // ignore exceptions trying to find the machine location
                logger.Warn(ex);
            }
        }

    }
}
