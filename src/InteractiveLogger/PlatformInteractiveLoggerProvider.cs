/*
 * Delivers each batch to in-process event handlers instead of writing it anywhere. The base output
 * loop calls WriteMessagesAsync, which raises the subscription's event synchronously on that
 * loop's thread. A slow handler therefore delays later batches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Platform.Logging.InteractiveLogger
{
    [ProviderAlias("Interactive")]
    public class PlatformInteractiveLoggerProvider : PlatformBatchLoggerProvider<PlatformInteractiveLoggerOptions>
    {
        private PlatformInteractiveLoggerSubscription _Subscription;
        private int _ProcessId;

        public PlatformInteractiveLoggerProvider(IConfigurationSection configuration) : base(configuration)
        {
            _ProcessId = Process.GetCurrentProcess().Id;

            // RaiseEvent invokes a static handler list, so handlers added through any
            // PlatformInteractiveLoggerSubscription receive these batches.
            _Subscription = new PlatformInteractiveLoggerSubscription();
        }

        protected override string SectionName { get { return "Interactive"; } }

        internal override PlatformBatchLogger<PlatformInteractiveLoggerOptions> CreateLoggerImplementation(string categoryName)
        {
            return new PlatformInteractiveLogger(this, categoryName);
        }

        protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            try
            {
                // The batch is copied into an array before the handlers see it.
                _Subscription.RaiseEvent(this, new PlatformInteractiveLoggerEventArgs()
                {
                    Messages = messages.ToArray()
                });
            }
            catch (Exception ex)
            {
                // An exception from a handler stops the handlers after it and is reported here;
                // the output loop continues.
                SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to write messages: {1}", SectionName, ex.Message);
            }

            return Task.CompletedTask;
        }
    }
}
