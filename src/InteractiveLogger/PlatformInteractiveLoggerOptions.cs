/*
 * Interactive provider options; only the shared batch settings apply.
 */
namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLoggerOptions : PlatformBatchLoggerOptions
    {
    }
}
