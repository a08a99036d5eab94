using Newtonsoft.Json.Linq;

namespace Torritix.Pla.P1.Common
{
    public static class Utility
    {
        /// <summary>
        /// True for a JSON object, false for other JSON; text that is not JSON throws a JsonException.
        /// </summary>
        public static bool ValidateJson(string json)
        {
            return MessageTransformer.Parse(json, false).Type == JTokenType.Object;
        }
    }
}
