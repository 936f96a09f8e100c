/*
 * Base for accessors that hand data-context work to worker threads. It keeps per-thread markers of
 * whether the current thread was dispatched by an accessor and which task it runs or ran last.
 * Subclasses raise events as work items are queued, taken, run and finished, and report whether
 * the GUI thread is blocked.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;

namespace SolriNix.EF.Tools
{
    public abstract class ThreadedContextAccessor : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// ThreadStatic gives every thread its own copy, starting at false and null on each thread;
        /// only derived or same-assembly code may set them.
        /// </summary>
        [ThreadStatic] private static bool currentThreadIsThreadedContextAccessorDispatched;
        [ThreadStatic] private static string currentOrLastExecutedTask;

        protected ThreadedContextAccessor()
        {
        }

        public static bool CurrentThreadIsThreadedContextAccessorDispatched
        {
            get { return currentThreadIsThreadedContextAccessorDispatched; }
            protected internal set { currentThreadIsThreadedContextAccessorDispatched = value; }
        }

        public static string CurrentOrLastExecutedTask
        {
            get { return currentOrLastExecutedTask; }
            protected internal set { currentOrLastExecutedTask = value; }
        }

        /// <summary>
        /// Raised by subclasses through a work item's life: enqueued, dequeued, executing and done.
        /// </summary>
        public abstract event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemEnqueued;
        public abstract event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDequeued;
        public abstract event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemExecuting;
        public abstract event GenericObjectEventHandler<ContextAccessorWorkItem> WorkItemDone;
        public abstract bool IsBlockingGuiThread { get; }
    }
}
