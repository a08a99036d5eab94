using System;

namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// The body of the web service's 403 answer: the service's own shutdown switch for an application.
    /// </summary>
    public class ShutdownPolicy
    {
        public string ServiceStatusCode { get; set; }
        public string ServiceStatusMessage { get; set; }
        public double ShutdownDurationInDays { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }

        public bool HasExpired
        {
            get { return ExpiresUtc.ToUniversalTime() <= DateTime.UtcNow; }
        }
    }
}
