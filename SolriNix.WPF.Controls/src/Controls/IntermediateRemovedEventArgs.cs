/*
 * Routed-event arguments that carry the intermediate object removed from a collection, with typed
 * dispatch to IntermediateRemovedEventHandler<TIntermediate>.
 */
using System;
using System.Windows;

namespace SolriNix.WPF.Controls
{
    #region IntermediateRemovedEventArgs
    /// <summary>
    /// Passes additional information about the intermediate that has been removed
    /// </summary>
    public class IntermediateRemovedEventArgs<TIntermediate> : RoutedEventArgs
    {
        #region constructors

        /// <summary>
        /// Internal, so only this assembly can create these arguments and raise the event with
        /// them.
        /// </summary>
        internal IntermediateRemovedEventArgs(RoutedEvent routedEvent, TIntermediate intermediate)
            : base(routedEvent)
        {
            Intermediate = intermediate;
        }
        #endregion
        #region properties


        /// <summary>
        /// Gets the intermediate which has been removed from the collection.
        /// </summary>
        public TIntermediate Intermediate { get; set; }
        #endregion

        #region implementation override

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            // WPF calls this for every handler. Casting directly avoids late-bound invocation, but
            // a handler of any other delegate type throws InvalidCastException.
            var handler = ((IntermediateRemovedEventHandler<TIntermediate>)genericHandler);
            handler(genericTarget, this);
        }
        #endregion
    }
    #endregion
}
