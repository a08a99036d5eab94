/*
 * Gives the SDK's settings and paths: each getter looks up appSettings under the constant's own
 * name through nameof, so renaming a constant renames its config key, and falls back to the
 * constant. It also maps an API key to a folder name and turns a given or default path into a
 * full, created folder, wrapping any failure in a FolderPathException.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// The SDK's settings: each default below is overridden by the appSettings key of the same name (without "Get")
    /// in the host application's .config file.
    /// </summary>
    internal static class SettingHelper
    {
        private const string ApiPath = "api/endpoint";
        private const string ApplicationFileExtention = ".app";
        private const int BatchSendRetryCount = 3;
        private const int BatchSize = 100;
        private const int DelayedStartTimeInSeconds = 60;
        private const string EventHubProfileName = "EventHubProfile.json";
        private const int MaxStoredMessages = 1000;
        /// <summary>
        /// 300 seconds, five minutes, unless configured.
        /// </summary>
        private const int MessageSchedulerIntervalInSeconds = 300;
        private const string OfflineExceptionName = "Offline";
        /// <summary>
        /// 3600 seconds is one hour; the threshold below, 86400, is one day.
        /// </summary>
        private const int ProfileRefreshIntervalInSeconds = 3600;
        private const int ProfileRefreshThresholdInSeconds = 86400;
        private const string SchemaVersion = "1.0";
        private const int SendThresholdInSeconds = 0;
        private const string SettingsFileName = "Settings.xml";
        /// <summary>
        /// FileHelper skips the folder of this name when it lists queued event files.
        /// </summary>
        private const string WorkingFolderName = "queue";

        internal static string GetApiPath() => Get(nameof(ApiPath), ApiPath);
        internal static string GetApplicationFileExtention() => Get(nameof(ApplicationFileExtention), ApplicationFileExtention);
        /// <summary>
        /// For example, appSettings key "BatchSendRetryCount" set to "5" gives 5; set to "five"
        /// gives 3.
        /// </summary>
        internal static int GetBatchSendRetryCount() => Get(nameof(BatchSendRetryCount), BatchSendRetryCount);
        internal static int GetBatchSize() => Get(nameof(BatchSize), BatchSize);
        internal static int GetDelayedStartTimeInSeconds() => Get(nameof(DelayedStartTimeInSeconds), DelayedStartTimeInSeconds);
        internal static string GetEventHubProfileName() => Get(nameof(EventHubProfileName), EventHubProfileName);
        internal static int GetMaxStoredMessages() => Get(nameof(MaxStoredMessages), MaxStoredMessages);
        internal static int GetMessageSchedulerIntervalInSeconds() => Get(nameof(MessageSchedulerIntervalInSeconds), MessageSchedulerIntervalInSeconds);
        internal static string GetOfflineExceptionName() => Get(nameof(OfflineExceptionName), OfflineExceptionName);
        internal static int GetProfileRefreshIntervalInSeconds() => Get(nameof(ProfileRefreshIntervalInSeconds), ProfileRefreshIntervalInSeconds);
        internal static int GetProfileRefreshThresholdInSeconds() => Get(nameof(ProfileRefreshThresholdInSeconds), ProfileRefreshThresholdInSeconds);
        internal static string GetSchemaVersion() => Get(nameof(SchemaVersion), SchemaVersion);
        internal static int GetSendThresholdInSeconds() => Get(nameof(SendThresholdInSeconds), SendThresholdInSeconds);
        internal static string GetSettingsFileName() => Get(nameof(SettingsFileName), SettingsFileName);
        internal static string GetWorkingFolderName() => Get(nameof(WorkingFolderName), WorkingFolderName);

        /// <summary>
        /// One folder per API key: the key with the characters a file name cannot hold replaced.
        /// </summary>
        internal static string GetSubFolderName(string apiKey)
        {
            // Which characters are replaced depends on the platform; on Windows "ab:cd" becomes
            // "ab_cd", and keys that differ only in such characters share one folder. A null key
            // throws.
            return new string(apiKey.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The full path of the given folder, or of the default data folder when none is given; the folder is created.
        /// </summary>
        internal static string GetFolderPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    // No path given: the user's local application data folder, then
                    // Torritix\MessageClient below it.
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torritix", "MessageClient");
                }
                // A relative path is resolved against the process's current directory.
                path = Path.GetFullPath(path);
                // An existing folder is used without changing its permissions.
                SecureFileHelper.CreateSecureDirectory(path);
                return path;
            }
            catch (Exception ex)
            {
                // Invalid path text or a refused folder creation ends here; the message names the
                // path as far as it was resolved.
                throw new FolderPathException("The folder path cannot be used: " + path, ex);
            }
        }

        private static string Get(string name, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            // A key that is missing, empty or only whitespace falls back to the default.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        private static int Get(string name, int defaultValue)
        {
            int value;
            // Only an unparsable or missing value falls back; zero or a negative number such as
            // "-5" is returned as is.
            return int.TryParse(ConfigurationManager.AppSettings[name], out value) ? value : defaultValue;
        }
    }
}
