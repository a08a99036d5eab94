using System.Collections.Specialized;

namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// The body of the signed request for an Event Hub endpoint.
    /// </summary>
    public class EndPointInfoRequest
    {
        public string Entropy { get; set; }
        public string SerialNumber { get; set; }
        public string GeoID { get; set; }

        /// <summary>
        /// The fields in the order they are signed: Entropy, SerialNumber, GeoID.
        /// </summary>
        public NameValueCollection ToNameValueCollection()
        {
            return new NameValueCollection
            {
                { nameof(Entropy), Entropy },
                { nameof(SerialNumber), SerialNumber },
                { nameof(GeoID), GeoID }
            };
        }
    }
}
