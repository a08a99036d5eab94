/*
 * An exception carrying a message together with the exception that caused it.
 */
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    public class FolderPathException : Exception
    {
        public FolderPathException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
