using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    internal static class ExceptionAnalyzer
    {
        private static readonly FieldInfo MessageField = typeof(Exception).GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Masks in the exception's message what is private to the user: the home folder, the user name and a SharedAccessSignature token.
        /// The exception keeps its type; null stays null.
        /// </summary>
        internal static Exception HideSensitiveData(Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            string message = exception.Message;
            string homeFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!string.IsNullOrEmpty(homeFolder))
            {
                message = message.Replace(homeFolder, "<home>");
            }
            message = Regex.Replace(message, @"\b" + Regex.Escape(Environment.UserName) + @"\b", "<user>", RegexOptions.IgnoreCase);
            message = Regex.Replace(message, @"SharedAccessSignature\s+[^\s""']+", "SharedAccessSignature <token>");

            if (message != exception.Message)
            {
                MessageField?.SetValue(exception, message);
            }
            return exception;
        }
    }
}
