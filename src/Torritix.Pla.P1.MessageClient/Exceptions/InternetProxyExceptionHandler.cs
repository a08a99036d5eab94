using System;
using System.Net;
using System.Net.Sockets;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    internal static class InternetProxyExceptionHandler
    {
        /// <summary>
        /// Throws a ProxySettingException when the exception, or one inside it, shows that the proxy failed:
        /// a 407 answer, a proxy name that does not resolve, or a configured proxy that refuses the connection.
        /// Otherwise it returns and the caller goes on.
        /// </summary>
        internal static void CheckForAndThrowProxySettingsException(ProxySettings proxySettings, Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                var webException = current as WebException;
                var socketException = current as SocketException;

                if ((webException?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired
                    || webException?.Status == WebExceptionStatus.ProxyNameResolutionFailure
                    || (proxySettings != null && (webException?.Status == WebExceptionStatus.ConnectFailure
                                                  || socketException?.SocketErrorCode == SocketError.ConnectionRefused)))
                {
                    throw new ProxySettingException("The proxy failed: " + current.Message);
                }
            }
        }
    }
}
