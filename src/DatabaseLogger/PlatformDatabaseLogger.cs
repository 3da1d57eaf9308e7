/*
 * Per-category logger whose batched entries the database provider stores as table rows.
 */
namespace Platform.Logging.DatabaseLogger
{
	public class PlatformDatabaseLogger : PlatformBatchLogger<PlatformDatabaseLoggerOptions>
	{
		public PlatformDatabaseLogger(PlatformDatabaseLoggerProvider provider, string categoryName) : base(provider, categoryName)
		{
		}
	}
}
