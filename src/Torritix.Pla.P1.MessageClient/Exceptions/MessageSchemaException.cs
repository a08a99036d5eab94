/*
 * An exception that carries only a message, with no inner exception.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class MessageSchemaException : Exception
    {
        public MessageSchemaException(string message) : base(message)
        {
        }
    }
}
