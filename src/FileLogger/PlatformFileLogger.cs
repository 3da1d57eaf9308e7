/*
 * Per-category logger for the file provider; all of its behavior comes from PlatformBatchLogger.
 */
using Microsoft.Extensions.Logging;

namespace Platform.Logging.FileLogger
{
    public class PlatformFileLogger : PlatformBatchLogger<PlatformFileLoggerOptions>
    {
        public PlatformFileLogger(PlatformFileLoggerProvider provider, string categoryName) : base(provider, categoryName)
        {
        }
    }
}
