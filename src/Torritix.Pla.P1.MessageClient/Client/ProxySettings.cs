/*
 * Holds proxy settings for the client. The password is kept only as a SecureString.
 */
using System;
using System.Net;
using System.Security;


namespace Torritix.Pla.P1.MessageClient
{
    public class ProxySettings
    {

       internal SecureString _password;
        public Uri ProxyUri { get; set; }
        public string Username { get; set; }
        public string Password
        {
            get
            {
                // Rebuilds a plain string from the stored SecureString on each read.
                return new NetworkCredential(string.Empty, this._password).Password;
            } 
            set
            {
                // Converts the value through NetworkCredential so it is stored only in secure
                // form.
                this._password = new NetworkCredential(string.Empty, value).SecurePassword;
            }
        }
        public string Domain { get; set; }

        public IWebProxy Proxy { get; set; }

    }
}
