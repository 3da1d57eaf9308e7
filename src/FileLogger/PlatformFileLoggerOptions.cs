/*
 * Adds a file size limit and a file name to the shared batch options.
 */
namespace Platform.Logging.FileLogger
{
    public class PlatformFileLoggerOptions : PlatformBatchLoggerOptions
    {
        public int? FileSizeLimit { get; set; }
        public string Filename { get; set; }
    }
}
