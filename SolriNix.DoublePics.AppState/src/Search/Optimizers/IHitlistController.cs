/*
 * Handed to advanced optimizers through EstablishHooks, so that an optimizer's view model can hook
 * into the hit list that shows the search result.
 */
using System;

namespace SolriNix.DoublePics.AppState.Search.Optimizers
{
    [CLSCompliant(false)]
    public interface IHitlistController
    {
    }
}
