/*
 * Per-category logger for the HTTP provider; all of its behavior comes from PlatformBatchLogger.
 */
using Microsoft.Extensions.Logging;

namespace Platform.Logging.HttpLogger
{
    public class PlatformHttpLogger : PlatformBatchLogger<PlatformHttpLoggerOptions>
    {
        public PlatformHttpLogger(PlatformHttpLoggerProvider provider, string categoryName) : base(provider, categoryName)
        {
        }
    }
}
