/*
 * Thrown by an operation that stops because the user cancelled its progress display; it names that
 * display, so that only the display that was cancelled swallows it.
 */
using System;

namespace SolriNix.Common
{
    public class CancelProgressException : OperationCanceledException
    {
        public CancelProgressException(IProgressCallback progress)
        {
            Progress = progress;
        }

        public IProgressCallback Progress { get; }
    }
}
