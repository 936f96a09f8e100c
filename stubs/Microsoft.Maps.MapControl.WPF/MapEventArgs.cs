// Stand-in for Microsoft.Maps.MapControl.WPF.MapEventArgs and LoadingErrorEventArgs: data of the
// map's events.
using System;

namespace Microsoft.Maps.MapControl.WPF
{
    public class MapEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class LoadingErrorEventArgs : MapEventArgs
    {
        public LoadingErrorEventArgs(Exception loadingException)
        {
            LoadingException = loadingException;
        }

        public Exception LoadingException { get; private set; }
    }
}
