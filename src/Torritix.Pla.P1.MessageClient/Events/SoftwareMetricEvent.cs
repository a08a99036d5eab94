namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A custom event with one value as text; an encrypted value stays encrypted until the message is built for sending.
    /// </summary>
    internal class SoftwareMetricEvent : EventProfile
    {
        private readonly string _eventTag;
        private readonly string _eventValue;
        private readonly bool _isEncryptionSupported;

        internal SoftwareMetricEvent(string eventTag, string eventValue, bool isEncryptionSupported)
        {
            EventJson.Stamp(this);
            _eventTag = eventTag;
            _eventValue = eventValue;
            _isEncryptionSupported = isEncryptionSupported;
        }

        internal string GetEventJson()
        {
            return EventJson.Build(this, EventJson.SoftwareTelemetry, _eventTag, _eventValue ?? string.Empty, _isEncryptionSupported);
        }
    }
}
