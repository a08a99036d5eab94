/*
 * Carries the exception for event handlers exactly as passed to the constructor, null included.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class ExceptionReachedEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public ExceptionReachedEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
