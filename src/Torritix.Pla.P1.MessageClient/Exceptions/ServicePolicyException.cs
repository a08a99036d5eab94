using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    /// <summary>
    /// The web service refused the application by its policy; Code is the service's status code.
    /// </summary>
    public class ServicePolicyException : Exception
    {
        public string Code { get; }

        public ServicePolicyException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
