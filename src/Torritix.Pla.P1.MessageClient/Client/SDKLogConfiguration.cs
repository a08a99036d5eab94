/*
 * Carries SDK logging settings, namely a level, a byte limit per file and a count of retained
 * files, with the two limits defaulted.
 */
using Serilog.Core;
using Serilog.Events;

namespace Torritix.Pla.P1.MessageClient
{
    public class SDKLogConfiguration
    {
        /// <summary>
        /// 5 * 1024 * 1024 evaluates to 5,242,880 bytes.
        /// </summary>
        internal const long DEFAULT_FILE_SIZE_LIMIT = 5 * 1024 * 1024;
        internal const int DEFAULT_RETAIN_FILE_COUNT_LIMIT = 5;
        
        public SDKLogLevel LogLevel { get; set; }
        public long FileSizeLimitInBytes { get; set; } = DEFAULT_FILE_SIZE_LIMIT;
        public int RetainedFileCountLimit { get; set; } = DEFAULT_RETAIN_FILE_COUNT_LIMIT;

    }
}
