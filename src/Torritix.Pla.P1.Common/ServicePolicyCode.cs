namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// The codes the web service sends, as text in ShutdownPolicy.ServiceStatusCode, when it disables an application.
    /// </summary>
    public enum ServicePolicyCode
    {
        ApplicationExpired = 1,
        ShutdownActive = 2
    }
}
