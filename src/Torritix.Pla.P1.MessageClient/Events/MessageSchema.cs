/*
 * Defines the short JSON key names used in client messages and checks that a message holds a
 * minimal required set of them. The check splits the JSON into field items through
 * Common.MessageTransformer and then looks up each required key in turn. It throws
 * MessageSchemaException as soon as one is missing, so a caller can use it as a gate before
 * sending.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal static class MessageSchema
    {
        /// <summary>
        /// Event-level keys. The values are the literal field names expected in the message JSON.
        /// </summary>
        internal const string EventUniqueId = "EUID";
        internal const string EventTelemetryType = "ETT";
        internal const string EventTypeTag = "ET";
        internal const string EventValue = "EV";
        internal const string EventCreatedUtc = "TS";
        internal const string EventSentUtc = "ESTS";

        /// <summary>
        /// Device, OS and application keys. Not every key here is required by the validation below.
        /// </summary>
        internal const string SerialNumber = "SN";
        internal const string ServiceTag = "ST";
        internal const string Manufacturer = "MFR";
        internal const string Model = "PN";
        internal const string OobeDate = "OCD";
        internal const string OsSku = "OSSku";
        internal const string GeoId = "GeoId";
        internal const string OsVersion = "OSVer";
        internal const string OsLanguage = "LC";
        internal const string ApplicationKey = "AppKey";
        internal const string DeviceApplicationId = "DAID";
        internal const string IsEncrpytionSupported = "IsEncryptionSupported";
        internal const string SchemaVersion = "SV";
        internal const string ApplicationVersionId = "AppVersion";
        internal const string IsComplexEvent = "IsComplexEvent";
        internal const string SdkVersion = "SRC";

        /// <summary>
        /// Throws MessageSchemaException if the message has no fields or lacks any required key.
        /// Returning normally means every required value was non-empty.
        /// </summary>
        internal static void ValidateMinimalMessageSchema(string messageJson)
        {
            List<Common.Dto.JsonFieldItem> messageList = Common.MessageTransformer.MessageToFields(messageJson);

            // A message that yields no field items fails here with its own message, before any key
            // lookups are made.
            if (messageList.Count <= 0)
            {

                throw new MessageSchemaException("Message Schema cannot be null");
            }
            // Nineteen keys are required. EventValue, IsEncrpytionSupported and IsComplexEvent are
            // not checked. The || chain stops at the first key whose lookup is null or empty. For
            // example, a message whose "ST" is "" throws at that point. The exception text does
            // not name the missing key. A value made only of spaces passes, because IsNullOrEmpty
            // is used.
            if (string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList,ApplicationKey))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, DeviceApplicationId))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, EventCreatedUtc))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, EventSentUtc))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, EventTelemetryType))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, EventTypeTag))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, EventUniqueId))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, GeoId))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, OobeDate))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, Manufacturer))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, Model))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, OsLanguage))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, OsSku))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, OsVersion))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, SerialNumber))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, ServiceTag))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, SchemaVersion))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, ApplicationVersionId))
            || string.IsNullOrEmpty(Common.MessageTransformer.ValueFromFields(messageList, SdkVersion))
            )
            {
                throw new MessageSchemaException("Message schema is incomplete. This message does not contain all the required data");
            }
        }
    }
   
}
