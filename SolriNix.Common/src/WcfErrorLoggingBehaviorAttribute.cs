/*
 * A service behavior, applied as an attribute, that attaches a logging error handler to every
 * channel dispatcher when the host builds its dispatch runtime. Each handler tags its log entries
 * with its listener's URI or its binding name, plus a running number of its own. Faults carrying
 * the shared user-message code are logged as warnings; every other exception is logged as an
 * error. No fault message is changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using NLog;

namespace SolriNix.Common
{
    /// <summary>
    /// Annotate your service with this to log all errors of its channel dispatchers.<br />
    /// A <see cref="FaultException" /> with the <see cref="JustUsermessageFaultCode" /> is logged as
    /// <see cref="LogLevel.Warn" />, everything else as <see cref="LogLevel.Error" />.
    /// </summary>
    public class WcfErrorLoggingBehaviorAttribute : Attribute, IServiceBehavior
    {
        /// <summary>
        /// Error Code for just to print the <see cref="Exception.Message" />.
        /// </summary>
        public static readonly FaultCode JustUsermessageFaultCode = new FaultCode("JustUserMessage",
            "urn:schemas-solrinix-de:common");
        
        private sealed class Errorhandler : IErrorHandler
        {
            #region Fields

            private readonly string id;
            
            /// <summary>
            /// The counter belongs to each handler, so numbering restarts per dispatcher. It is
            /// incremented with Interlocked because errors can arrive on several threads.
            /// </summary>
            private int counter;

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="Errorhandler"/> class.
            /// </summary>
            /// <param name="channelDispatcher">The channel dispatcher.</param>
            public Errorhandler(ChannelDispatcher channelDispatcher)
            {
                // When a dispatcher has no listener, the binding name labels its entries instead.
                id = channelDispatcher.Listener != null ? channelDispatcher.Listener.Uri.ToString() : channelDispatcher.BindingName;
            }

            #endregion

            #region Explicit Implementatino of IErrorHandler

            void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                // We don't provide any fault messages...
            }

            bool IErrorHandler.HandleError(Exception error)
            {
                var fe = error as FaultException;
                // FaultCode does not overload ==, so this matches only faults created with this
                // exact static instance.
                var lvl = fe != null && fe.Code == JustUsermessageFaultCode ? LogLevel.Warn : LogLevel.Error;
                // For example, the third error at a listener, carrying a fault code named Sender,
                // is logged as "#3 @ <listener URI> [Sender]". Exceptions that are not faults get
                // no bracketed part.
                logger.Log(lvl, error, "#{0} @ {1}{2}", Interlocked.Increment(ref counter), id, fe != null ? " [" + fe.Code.Name + "]" : string.Empty);

                // Don't prevent other handlers from handling.
                return true;
            }

            #endregion
        }

        #region Private Static Fields

        /// <summary>
        /// One logger, named after this class, is shared by all handlers.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Explicit Implementatino of IServiceBehavior

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // We do not care...
        }

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            // We do not care...
        }

        /// <summary>
        /// Runs once as the host opens. Dispatcher entries that are not ChannelDispatcher instances
        /// are skipped.
        /// </summary>
        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Find all channel dispatchers and create our new.
            foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
            {
                var cd = cdb as ChannelDispatcher;
                if (cd != null)
                {
                    // Each dispatcher gets its own handler, so its id and counter are separate
                    // from the others.
                    cd.ErrorHandlers.Add(new Errorhandler(cd));
                }
            }
        }

        #endregion
    }
}
