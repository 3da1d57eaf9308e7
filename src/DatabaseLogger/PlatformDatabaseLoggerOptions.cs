/*
 * Settings for the database logger. Empty values are replaced by built-in defaults when the
 * configuration is read.
 */
namespace Platform.Logging.DatabaseLogger
{
    public class PlatformDatabaseLoggerOptions : PlatformBatchLoggerOptions
    {
        public string ConnectionString { get; set; }

        public string InsertCommand { get; set; }

        public string DeleteCommand { get; set; }

        public string ServerName { get; set; }
    }
}
