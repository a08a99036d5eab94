namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A custom event counted by its tag, without value.
    /// </summary>
    internal class SoftwareEventCounter : EventProfile
    {
        private readonly string _eventTag;

        internal SoftwareEventCounter(string eventTag)
        {
            EventJson.Stamp(this);
            _eventTag = eventTag;
        }

        internal string GetEventJson()
        {
            return EventJson.Build(this, EventJson.SoftwareTelemetry, _eventTag, null);
        }
    }
}
