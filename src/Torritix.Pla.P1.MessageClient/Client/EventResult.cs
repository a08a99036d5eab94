/*
 * Holds the outcome of sending one event: its identifier, send type, success flag, message and any
 * exception raised.
 */
using Torritix.Pla.P1.MessageClient.Exceptions;
using System;

namespace Torritix.Pla.P1.MessageClient
{
    public class EventResult
    {
        public string EUID { get; set; }
        public EventSentType SentType { get; set; }

        public bool Success { get; set; }
        private Exception _exception;

        public Exception Exception
        {
            get
            {
                return _exception;
            }
            set
            {
                // The getter returns what HideSensitiveData produced, not necessarily the object
                // that was assigned.
                _exception = ExceptionAnalyzer.HideSensitiveData(value);
            }
        }

        public string Message { get; set; }

  
    }
}
