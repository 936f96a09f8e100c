/*
 * Implements ICommand by calling a stored execute delegate and an optional can-execute delegate
 * directly. Execute checks CanExecute itself, runs the handler and then, unless
 * AutoRaiseCanExecuteChangedOnExecute is switched off, raises CanExecuteChanged so bound controls
 * query the state again. The event is reachable only through the ICommand interface. Outside code
 * raises it with OnCanExecuteChanged, which goes through DefaultCanExecuteChangedDispatcher when
 * one is set and otherwise fires on the calling thread.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    #region class DirectCommand

    /// <summary>
    /// Optimized Version of RelayCommand which directly calls the handlers (without messaging)
    /// <remarks>
    /// Adapted Implementation of the ICommand interface based on the RelayCommand pattern.
    ///  
    /// This version has been optimized for speed and memory performance by avoiding messaging (pub/sub) in 
    /// favor of direct event/delegate callback.
    /// 
    /// Following improvements and features have been added:
    /// 
    /// 1. Autoraising of CanExecuteChanged after handled executeHandler for better performance because most of
    /// the time, canExecute depends somehow on content, and CanExecuteChanged is thrown here anyway. If you 
    /// disable this feature and don't raise CanExecuteChanged somewhere else, bad things might happen to your
    /// application.
    /// 
    /// 2. Support for raising CanExecuteChanged through a dispatcher
    /// </remarks>
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class DirectCommand : ICommand
    {
        #region fields

        /// <summary>
        /// Never replaced after construction. The constructor taking a parameterless Action stores
        /// a wrapper here that ignores the command parameter.
        /// </summary>
        private readonly Action<object> executeHandler;
        /// <summary>
        /// Null means the command can always execute. Only the two-delegate constructor sets it.
        /// </summary>
        private readonly Func<object, bool> canExecuteHandler;
        #endregion

        #region constructors

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        /// <param name="executeHandler">The execution logic.</param>
        public DirectCommand(Action<object> executeHandler)
            : this()
        {
            // The chained private constructor has already switched auto-raise on before the
            // handler is stored.
            this.executeHandler = executeHandler;
        }

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        /// <param name="executeHandler">The execution logic.</param>
        public DirectCommand(Action executeHandler) : this()
        {
            // ReSharper disable RedundantDelegateCreation
            this.executeHandler = obj => executeHandler();
            // ReSharper restore RedundantDelegateCreation
        }

        /// <summary>
        /// Creates a new command with conditional execution.
        /// </summary>
        /// <param name="executeHandler">The execution logic.</param>
        /// <param name="canExecuteHandler">The execution status logic.</param>
        public DirectCommand(Action<object> executeHandler, Func<object, bool> canExecuteHandler) : this(executeHandler)
        {
            // Runs after the one-argument constructor has stored executeHandler and, through its
            // own chaining, enabled auto-raise.
            this.canExecuteHandler = canExecuteHandler;
        }

        /// <summary>
        /// This initializes the autoraise feature
        /// </summary>
        private DirectCommand()
        {
            AutoRaiseCanExecuteChangedOnExecute = true;
        }
        #endregion

        #region ICommand Interface
        /// <summary>
        /// Explicit implementation: subscribers reach the event only through an ICommand reference,
        /// and every handler lands on InternalCanExecuteChanged, which only OnCanExecuteChanged
        /// raises.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged
        {
            add { InternalCanExecuteChanged += value;}
            remove { InternalCanExecuteChanged -= value; }
        }



        private event EventHandler InternalCanExecuteChanged;
        /// <summary>
        /// Set to true by the private constructor, which every public constructor chains to.
        /// </summary>
        public bool AutoRaiseCanExecuteChangedOnExecute { get; set; }
        /// <summary>
        /// Null by default. When it is set, the parameterless OnCanExecuteChanged always takes the
        /// dispatcher overload.
        /// </summary>
        public Dispatcher DefaultCanExecuteChangedDispatcher { get ; set ; }
        #endregion

        #region #structured creation

        /// <summary>
        /// Wraps the typed delegates in object-typed ones that cast the parameter on every call. A
        /// parameter of another type throws InvalidCastException, and a null parameter fails at the
        /// cast when TParam is a value type.
        /// </summary>
        public static DirectCommand Create<TParam>(Action<TParam> executeHandler, Func<TParam, bool> canExecuteHandler)
        {
            return new DirectCommand(
                obj => executeHandler((TParam)obj),
                obj => canExecuteHandler((TParam)obj));
        }
        #endregion
        /// <summary>
        /// This raises the CanExecuteChanged event from external (say, your view-model) without 
        /// the need to expose the underlying event to outside.
        /// </summary>
        public void OnCanExecuteChanged()
        {
            if (DefaultCanExecuteChangedDispatcher != null)
            {
                // a default dispatcher has been set, so use it
                OnCanExecuteChanged(DefaultCanExecuteChangedDispatcher);
            }
            else
            {
                //  no default dispatcher has been set, try it in the right thread, might throw InvalidOperationException!
                SolriNixNullSafeEventHandlerFireHelper.Fire(InternalCanExecuteChanged, this);
            }
        }

        public void OnCanExecuteChanged(Dispatcher dispatcher)
        {
            // Hands the event's current delegate, the dispatcher and this command as sender to the
            // helper. Handlers added after this call are not part of this raise.
            SolriNixNullSafeEventHandlerFireHelperForWpf.FireSynchronized(InternalCanExecuteChanged, dispatcher, this);
        }

        /// <summary>
        /// Determines whether this Command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Command parameter.</param>
        /// <returns>true if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object parameter)
        {
            return canExecuteHandler == null || canExecuteHandler(parameter);
        }

        /// <summary>
        /// Executes the Command immediately.
        /// </summary>
        /// <param name="parameter">Command parameter.</param>
        public void Execute(object parameter)
        {
            // check the canExecute (even though the canExecute have been called in the client, some clients might not do it so we ensure it here)
            if (executeHandler != null && CanExecute(parameter))
            {
                // Runs before the auto-raise so listeners that query CanExecute again see the
                // state the handler left behind. When the check above fails, nothing runs and no
                // event is raised.
                executeHandler(parameter);

                if (AutoRaiseCanExecuteChangedOnExecute)
                {
                    OnCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Executes the Command immediately.
        /// </summary>
        /// <remarks>
        /// There is no guarantee that the prerequisites for the commands are met (query the CanExecute(null) for that),
        /// because some clients call Execute as they don't rely on the canExecuteChanged.
        /// </remarks>
        public void Execute()
        {
            // Passes null as the parameter, so a command built through Create with a value-type
            // parameter cannot be executed this way.
            Execute(null);
        }

    }
    #endregion
}
