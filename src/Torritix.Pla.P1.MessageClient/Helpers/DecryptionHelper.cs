/*
 * Applies an optional caller-supplied decryption function to strings, falling back to returning
 * the input unchanged.
 */
using System;

namespace Torritix.Pla.P1.MessageClient
{
    internal class DecryptionHelper
    {
        Func<string, string> _decryptor;

        /// <summary>
        /// Private, so instances need a callback argument, which may still be null.
        /// </summary>
        DecryptionHelper() { }
        internal DecryptionHelper(Func<string, string> decryptionCallback)
        {
            _decryptor = decryptionCallback;
        }

        internal string Decrypt(string encryptedData)
        {

            if (_decryptor != null)
            {
                return _decryptor.Invoke(encryptedData);

            }

            //otherwise return the data as is.

            return encryptedData;
        }
    }
}
