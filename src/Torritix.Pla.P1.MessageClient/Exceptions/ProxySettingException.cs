/*
 * An exception that carries only a message, with no inner exception.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class ProxySettingException : Exception
    {
        public ProxySettingException(string message) : base(message)
        {
        }
    }
}
