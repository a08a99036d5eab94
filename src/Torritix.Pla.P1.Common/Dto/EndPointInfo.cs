using System;

namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// An Event Hub endpoint as the web service returns it (in a JSON array) and as it is cached in a file.
    /// </summary>
    public class EndPointInfo
    {
        public string NamespaceUrl { get; set; }
        public string EventHubName { get; set; }
        public string Publisher { get; set; }
        public string Token { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public TimeSpan TokenTimeToLive { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// The protocols to send batches with, in order, e.g. "HTTPS,AMQP".
        /// </summary>
        public string ProtocolOrder { get; set; }

        public bool HasExpired
        {
            get { return ExpiresUtc.ToUniversalTime() <= DateTime.UtcNow; }
        }
    }
}
