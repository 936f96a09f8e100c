/*
 * Debounces an action. Each Defer call restarts one single-shot timer, so only the last call
 * within the delay leads to a run. The action then runs on the chosen WPF dispatcher with the data
 * from that last call. The Create overloads without a dispatcher use the application's dispatcher,
 * and those taking a plain Action wrap it, so all of them reach the same constructor.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Delays an action and runs it on the dispatcher
    /// without freezing the user interface
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public sealed class DeferredAction : IDisposable
    {
        private Timer timer;
        private object lastData;

        private DeferredAction(Action<object> action, Dispatcher dispatcher)
        {
            // The timer is created with no due time, so it stays idle until Defer starts it. Its
            // callback runs on a thread-pool thread and only queues the real work to the
            // dispatcher.
            timer = new Timer(delegate
                                  {
                                      dispatcher.BeginInvoke((Action)(delegate
                                      {
                                          // Takes the pending data and clears it on the dispatcher
                                          // thread, so the next run sees null unless Defer
                                          // supplies new data.
                                          var data = lastData;
                                          lastData = null;
                                          action(data);
                                      }));
                                  });
        }

        public static DeferredAction Create(Action<object> action)
        {
            return Create(action, Application.Current.Dispatcher);
        }

        public static DeferredAction Create(Action action)
        {
            return Create(delegate(object data) { action(); }, Application.Current.Dispatcher);
        }

        public static DeferredAction Create(Action<object> action, Dispatcher dispatcher)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            return new DeferredAction(action, dispatcher);
        }

        public static DeferredAction Create(Action action, Dispatcher dispatcher)
        {
            return Create(delegate(object data) { action(); }, dispatcher);
        }

        public void Defer(TimeSpan delay, object data)
        {
            // An infinite period makes the timer fire once. Calling again before it fires pushes
            // the run out: calls at 0 ms and 200 ms with a 500 ms delay give one run near 700 ms.
            timer.Change(delay, Timeout.InfiniteTimeSpan);
            // Later calls overwrite this, so the action sees only the most recent data.
            lastData = data;
        }

        public void Defer(TimeSpan delay)
        {
            Defer(delay, null);
        }

        public void Dispose()
        {
            // Setting the field to null makes a second Dispose call do nothing.
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
