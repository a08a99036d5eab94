namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A predefined software event without value: heartbeat (HB) or one-time ping (OTP).
    /// </summary>
    internal class SoftwareEvent : EventProfile
    {
        private readonly SoftwareEventType _eventType;

        internal SoftwareEvent(SoftwareEventType eventType)
        {
            EventJson.Stamp(this);
            _eventType = eventType;
        }

        internal string GetEventJson()
        {
            return EventJson.Build(this, EventJson.SoftwareTelemetry, _eventType.ToString(), null);
        }
    }
}
