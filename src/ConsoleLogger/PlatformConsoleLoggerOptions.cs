namespace Platform.Logging.ConsoleLogger
{
    /// <summary>
    /// Options for the console logger
    /// </summary>
    public class PlatformConsoleLoggerOptions : PlatformBatchLoggerOptions
    {
        /// <summary>
        /// To show the event and category line under each message
        /// </summary>
        public bool? ShowCategoryInformation { get; set; }
    }
}
