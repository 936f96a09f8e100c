/*
 * Waits until a dispatcher has worked off everything queued at the given priority or above: an
 * empty operation is queued at that priority and waited for.
 */
using System;
using System.Windows.Threading;

namespace SolriNix.Common
{
    public static class DispatcherExtensions
    {
        public static void WaitForIdleOfPriority(this Dispatcher dispatcher, DispatcherPriority priority)
        {
            dispatcher.Invoke(new Action(() => { }), priority);
        }
    }
}
