namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    /// <summary>
    /// The service's shutdown policy is in force: no event is sent until it expires.
    /// </summary>
    public class ServiceDisabledException : ServicePolicyException
    {
        public ServiceDisabledException(string code, string message) : base(code, message)
        {
        }
    }
}
