namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// One top-level property of an event's flat JSON object.
    /// </summary>
    public class JsonFieldItem
    {
        public string Name { get; set; }

        /// <summary>
        /// The value as text; when IsJson is set it is JSON text (an object, array, number or boolean) that is embedded as such.
        /// </summary>
        public string Value { get; set; }

        public bool IsJson { get; set; }
    }
}
