using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Pla.P1.Common.Security
{
    /// <summary>
    /// Signs the endpoint request. The rule, which the web service computes independently to accept or refuse the call:
    /// HMAC-SHA256 keyed with the UTF-8 bytes of the secret key, over the UTF-8 text of the pairs name=value
    /// joined by '&amp;' in the collection's order (a null value as empty text), given as Base64.
    /// </summary>
    public static class HmacHelper
    {
        public static string GenerateHmac(string secretKey, NameValueCollection parameters)
        {
            string text = string.Join("&", parameters.AllKeys.Select(name => name + "=" + parameters[name]));

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// A fresh random text (hex of 16 random bytes), the entropy of each request.
        /// </summary>
        public static string MakeRandomString()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
