/*
 * Stamps the event when built, keeps its type and compressed XML bytes, and builds hardware
 * telemetry JSON whose tag is the type name and whose value is those bytes in Base64.
 */
using System;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A DDV hardware event: the compressed DDV XML as Base64 text.
    /// </summary>
    internal class HardwareDdvEvent : EventProfile
    {
        private readonly HardwareEventType _eventType;
        private readonly byte[] _compressedXml;

        internal HardwareDdvEvent(HardwareEventType eventType, byte[] compressedXml)
        {
            EventJson.Stamp(this);
            _eventType = eventType;
            _compressedXml = compressedXml;
        }

        internal string GetEventJson()
        {
            return EventJson.Build(this, EventJson.HardwareTelemetry, _eventType.ToString(), Convert.ToBase64String(_compressedXml));
        }
    }
}
