/*
 * Per-category logger for the interactive provider; it inherits all of its behavior from
 * PlatformBatchLogger unchanged.
 */
using Microsoft.Extensions.Logging;

namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLogger : PlatformBatchLogger<PlatformInteractiveLoggerOptions>
    {
        public PlatformInteractiveLogger(PlatformInteractiveLoggerProvider provider, string categoryName) : base(provider, categoryName)
        {
        }
    }
}
