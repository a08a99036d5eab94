/*
 * An exception that carries only a message, with no inner exception.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class WmiException : Exception
    {
        public WmiException(string message) : base(message)
        {
        }
    }
}
