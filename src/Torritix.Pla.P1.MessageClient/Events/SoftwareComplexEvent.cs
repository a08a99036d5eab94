/*
 * Keeps the tag and pairs as given and builds the JSON only when asked: the pairs become one JSON
 * object of string values, passed as the event's value together with the encryption flag.
 */
using System.Collections.Generic;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A custom event whose value is a JSON object of name/value pairs, each value encrypted as given.
    /// </summary>
    internal class SoftwareComplexEvent : EventProfile
    {
        private readonly string _eventTag;
        private readonly IList<KeyValuePair<string, string>> _eventValue;
        private readonly bool _isEncryptionSupported;

        internal SoftwareComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue, bool isEncryptionSupported)
        {
            EventJson.Stamp(this);
            _eventTag = eventTag;
            _eventValue = eventValue;
            _isEncryptionSupported = isEncryptionSupported;
        }

        internal string GetEventJson()
        {
            var pairs = new List<JsonFieldItem>();
            foreach (var pair in _eventValue)
            {
                // Adds each key once; a repeated key overwrites the earlier value in place, e.g.
                // (A,1),(A,2) gives {"A":"2"}, and every value is stored as a JSON string.
                MessageTransformer.FieldsUpdate(pairs, pair.Key, pair.Value, false, true);
            }
            return EventJson.Build(this, EventJson.SoftwareTelemetry, _eventTag, MessageTransformer.FieldsToMessage(pairs), _isEncryptionSupported, true);
        }
    }
}
