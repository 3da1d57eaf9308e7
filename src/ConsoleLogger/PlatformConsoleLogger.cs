/*
 * Per-category logger whose batched entries the console provider writes to the console.
 */
namespace Platform.Logging.ConsoleLogger
{
	public class PlatformConsoleLogger : PlatformBatchLogger<PlatformConsoleLoggerOptions>
	{
		public PlatformConsoleLogger(PlatformConsoleLoggerProvider provider, string category) : base(provider, category)
		{
		}
	}
}
