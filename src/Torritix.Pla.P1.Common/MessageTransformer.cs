using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// Turns an event's flat JSON object into a list of fields and back.
    /// Text that is not a JSON object throws a JsonException.
    /// </summary>
    public static class MessageTransformer
    {
        public static List<JsonFieldItem> MessageToFields(string json)
        {
            return ((JObject)Parse(json, true)).Properties().Select(property => new JsonFieldItem
            {
                Name = property.Name,
                Value = property.Value.Type == JTokenType.Null ? null
                        : property.Value.Type == JTokenType.String ? (string)property.Value
                        : property.Value.ToString(Formatting.None),
                IsJson = property.Value.Type != JTokenType.String && property.Value.Type != JTokenType.Null
            }).ToList();
        }

        public static List<JsonFieldItem> MessageToSecureFields(SecureString json)
        {
            return MessageToFields(new NetworkCredential(string.Empty, json).Password);
        }

        public static List<JsonFieldItem> EventValueToFields(string eventValue)
        {
            return MessageToFields(eventValue);
        }

        public static string ValueFromFields(List<JsonFieldItem> fields, string name)
        {
            return fields.FirstOrDefault(field => field.Name == name)?.Value;
        }

        /// <summary>
        /// Sets the field's value (isJson: the value is JSON text to embed as such); a missing field is added only when addIfMissing is set.
        /// The field is changed in place, so callers may update the list they are iterating.
        /// </summary>
        public static void FieldsUpdate(List<JsonFieldItem> fields, string name, string value, bool isJson, bool addIfMissing)
        {
            JsonFieldItem field = fields.FirstOrDefault(item => item.Name == name);

            if (field != null)
            {
                field.Value = value;
                field.IsJson = isJson;
            }
            else if (addIfMissing)
            {
                fields.Add(new JsonFieldItem { Name = name, Value = value, IsJson = isJson });
            }
        }

        public static List<JsonFieldItem> RemoveField(List<JsonFieldItem> fields, string name)
        {
            return fields.Where(field => field.Name != name).ToList();
        }

        public static string FieldsToMessage(List<JsonFieldItem> fields)
        {
            var message = new JObject();

            foreach (JsonFieldItem field in fields)
            {
                message[field.Name] = field.IsJson && field.Value != null ? Parse(field.Value, false) : new JValue(field.Value);
            }
            return message.ToString(Formatting.None);
        }

        /// <summary>
        /// The first object with each property of the second added or replaced.
        /// </summary>
        public static string JsonAddUpdate(string json, string jsonToAdd)
        {
            var message = (JObject)Parse(json, true);

            foreach (JProperty property in ((JObject)Parse(jsonToAdd, true)).Properties())
            {
                message[property.Name] = property.Value;
            }
            return message.ToString(Formatting.None);
        }

        internal static JToken Parse(string json, bool objectOnly)
        {
            using (var reader = new JsonTextReader(new StringReader(json ?? string.Empty)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = objectOnly ? JObject.Load(reader) : JToken.Load(reader);

                if (reader.Read())
                {
                    throw new JsonReaderException("Additional text found after the JSON value.");
                }
                return token;
            }
        }
    }
}
