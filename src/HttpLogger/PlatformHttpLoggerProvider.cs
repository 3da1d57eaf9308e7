/*
 * Sends each batch of log entries as one JSON array in an HTTP POST to the configured Url. The
 * base provider's output loop calls WriteMessagesAsync. The URL and server name are cached each
 * time configuration is bound, and the process id is read once, at construction. A failure is
 * reported and the batch is not sent again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Platform.Logging.HttpLogger
{
    [ProviderAlias("Http")]
    public class PlatformHttpLoggerProvider : PlatformBatchLoggerProvider<PlatformHttpLoggerOptions>
    {
        /// <summary>
        /// Copied from ProviderOptions on each configuration change, so WriteMessagesAsync can read
        /// these fields without rebinding.
        /// </summary>
        private string _Url;
        private string _ServerName;
        private int _ProcessId;

        public PlatformHttpLoggerProvider(IConfigurationSection configuration) : base(configuration)
        {
            _ProcessId = Process.GetCurrentProcess().Id;
        }

        protected override string SectionName { get { return "Http"; } }

        internal override PlatformBatchLogger<PlatformHttpLoggerOptions> CreateLoggerImplementation(string categoryName)
        {
            return new PlatformHttpLogger(this, categoryName);
        }
        
        protected override void OnConfigurationChanged()
        {
            // This call has to come first, because it rebinds ProviderOptions, which the lines
            // below read.
            base.OnConfigurationChanged();
            _Url = ProviderOptions.Url;
            // Falls back to the machine name when no ServerName is configured.
            _ServerName = ProviderOptions.ServerName ?? Environment.MachineName;
        }

        protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            try
            {
                // EventId, ProcessId and ThreadId are written as strings. LogLevel is written as
                // its enum number under Newtonsoft's default settings. Exception is written as its
                // full ToString text, or as null.
                var messagesAsLogEvent = JsonConvert.SerializeObject(messages.Select(message => new
                {
                    Timestamp = message.Timestamp,
                    Server = _ServerName,
                    ProcessId = _ProcessId.ToString(),
                    ThreadId = message.ThreadId.ToString(),
                    Category = message.Category,
                    LogLevel = message.LogLevel,
                    EventId = message.EventId.Id.ToString(),
                    EventName = message.EventId.Name,
                    Exception = message.Exception?.ToString(),
                    Message = message.Message
                }).ToList());

                // A new client per batch, disposed with its response so its connection closes.
                using var httpClient = new HttpClient();

                using var response = await httpClient.PostAsync(_Url, new StringContent(messagesAsLogEvent, Encoding.UTF8, "application/json"));
                // A non-success status throws here and is handled the same way as a network error.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // Only the exception message is reported, and the batch is dropped.
                SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to write messages: {1}", SectionName, ex.Message);
            }
        }
    }
}
