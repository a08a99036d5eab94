/*
 * Event classes call Stamp in their constructor and Build only when the message is needed, so an
 * event's id and creation time are fixed when it is created, not when it is sent. Build gathers
 * the fields in a fresh list through MessageTransformer.FieldsUpdate and turns them into compact
 * JSON text with FieldsToMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Builds the JSON object of an event, with the flags that MessageHelper.BuildMessage reads and then removes.
    /// </summary>
    internal static class EventJson
    {
        internal const string SoftwareTelemetry = "Software";
        internal const string HardwareTelemetry = "Hardware";

        internal static string Build(EventProfile eventProfile, string telemetryType, string eventType, string eventValue,
                                     bool isEncryptionSupported = false, bool isComplexEvent = false)
        {
            var fields = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(fields, MessageSchema.EventUniqueId, eventProfile.EventUniqueId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(fields, MessageSchema.EventTelemetryType, telemetryType, false, true);
            MessageTransformer.FieldsUpdate(fields, MessageSchema.EventTypeTag, eventType, false, true);
            // The fixed format and invariant culture give the same millisecond text on every
            // locale; the time is written as stored, with no conversion to UTC.
            MessageTransformer.FieldsUpdate(fields, MessageSchema.EventCreatedUtc, eventProfile.EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false, true);
            MessageTransformer.FieldsUpdate(fields, MessageSchema.SdkVersion, eventProfile.SRC, false, true);

            // A null value leaves the EventValue field out; SoftwareMetricEvent passes empty text
            // instead, so its field is present as "".
            if (eventValue != null)
            {
                // When isComplexEvent is set the value is embedded as JSON, so text that is not
                // valid JSON makes FieldsToMessage throw.
                MessageTransformer.FieldsUpdate(fields, MessageSchema.EventValue, eventValue, isComplexEvent, true);
            }
            // These flags are passed as JSON text with isJson set, so they come out as JSON
            // booleans, not strings.
            MessageTransformer.FieldsUpdate(fields, MessageSchema.IsEncrpytionSupported, isEncryptionSupported ? "true" : "false", true, true);
            MessageTransformer.FieldsUpdate(fields, MessageSchema.IsComplexEvent, isComplexEvent ? "true" : "false", true, true);
            // True both when the value is null (no EventValue field) and when it is empty text.
            MessageTransformer.FieldsUpdate(fields, "isEvEmpty", string.IsNullOrEmpty(eventValue) ? "true" : "false", true, true);

            return MessageTransformer.FieldsToMessage(fields);
        }

        /// <summary>
        /// Must run before Build, which reads both values; calling it again gives the event a new
        /// id and time.
        /// </summary>
        internal static void Stamp(EventProfile eventProfile)
        {
            eventProfile.EventUniqueId = Guid.NewGuid();
            eventProfile.EventCreatedUtc = DateTime.UtcNow;
        }
    }
}
