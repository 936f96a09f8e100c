/*
 * Event arguments that carry an exception, a source label and the local time they were created.
 * The base message is the exception's message prefixed with "EX: ", so "File not found" becomes
 * "EX: File not found". A null exception fails in the base call, before any property is set.
 */
using System;

namespace SolriNix.Common
{
    /// <summary>
    /// Event args passed along for an exception message.
    /// </summary>
    public class ExceptionMessageEventArgs : MessageEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionMessageEventArgs" /> class.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="source">The source.</param>
        public ExceptionMessageEventArgs(Exception exception, string source)
            : base("EX: " + exception.Message)
        {
            Exception = exception;
            Source = source;
            // This is local time at the moment the arguments are created, not when the exception
            // was thrown.
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the source.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets the time stamp.
        /// </summary>
        public DateTime TimeStamp { get; private set; }
    }
}
