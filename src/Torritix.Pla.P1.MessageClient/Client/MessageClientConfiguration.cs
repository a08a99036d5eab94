/*
 * Holds the settings a message client needs, such as the service endpoint, keys, timeout, proxy,
 * version, folder and log settings. Two properties correct their values as they are set or read,
 * and IsValidConfiguration reports whether four required strings are present.
 */
using Torritix.Pla.P1.Common;
using System;

namespace Torritix.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {

        public const int TimeOut_Default = 30;

        private string _websvcendpoint;
        public string WebSvcEndPoint
        {

            get
            {
                // The trailing slash is added on read and stored, so "host/api" becomes
                // "host/api/" and later reads leave it unchanged. Blank values are left as they
                // are.
                if (!string.IsNullOrWhiteSpace(_websvcendpoint) && !_websvcendpoint.EndsWith("/"))
                {
                    _websvcendpoint += "/";
                }
                return _websvcendpoint;
            }
            set
            {
                _websvcendpoint = value;
            }
        }
        public string SecretKey { get; set; }
        public string ApiKey { get; set; }

        private int _timeout;
        public int Timeout
        {
            get
            {
                // A zero or negative timeout reads as TimeOut_Default, so 0 or -5 gives 30. The
                // setter applies the same rule.
                if (_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }
                return _timeout;
            }
            set
            {
                _timeout = value;

                if (_timeout <= 0)
                {
                    _timeout = TimeOut_Default;
                }
            }
        }

        public bool IsValidConfiguration
        {
            get
            {
                // ApplicationVersion is checked with IsNullOrEmpty, so a whitespace-only version
                // passes where the other three would fail.
                return (!string.IsNullOrWhiteSpace(ApiKey)
                        && !string.IsNullOrWhiteSpace(WebSvcEndPoint)
                        && !string.IsNullOrWhiteSpace(SecretKey)
                        && !string.IsNullOrEmpty(ApplicationVersion)
                        );
            }
        }

        public ProxySettings UserProxy { get; set; }

        public string ApplicationVersion { get; set; }

        public string FolderPath { get; set; }

        public SDKLogConfiguration SDKLogConfig { get; set; }


    }
}
