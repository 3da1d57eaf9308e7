/*
 * Implements batched logging for the concrete providers. A logger checks its level filter and
 * queues each entry with its provider. A background task takes entries off that bounded queue in
 * batches, hands them to the subclass's WriteMessagesAsync, and pauses FlushPeriod between passes.
 * Options are bound from the configuration section twice, once at its root and once under
 * SectionName, and the provider-section value wins over the root value; reloads rebind both and
 * refresh every logger's filter. Flush waits out a delay from each subscribed provider, and
 * Dispose stops the loop and drains what is left.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging
{
    public static class ILoggerExtensions
    {
        /// <summary>
        /// Static, so every constructed provider subscribes to it and one Flush call reaches all of
        /// them; Dispose unsubscribes.
        /// </summary>
        internal static event PlatformBatchLoggerFlushEventHandler FlushRequested;

        /// <summary>
        /// Blocks the calling thread until every subscribed provider's flush task completes. The
        /// logger argument is not used to choose a provider.
        /// </summary>
        public static void Flush(this ILogger logger)
        {
            logger.FlushAsync().GetAwaiter().GetResult();
        }

        public static Task FlushAsync(this ILogger logger, CancellationToken cancellationToken = new CancellationToken())
        {
            PlatformBatchLoggerFlushEventArgs args = new PlatformBatchLoggerFlushEventArgs(cancellationToken);
            // Each handler appends its own task to args.FlushTasks. With no subscriber, the list
            // stays empty and the call completes at once.
            FlushRequested?.Invoke(null, args);
            if (args.FlushTasks.Count > 0)
            {
                // Completes when the longest provider delay does. A canceled token makes the
                // result canceled.
                return Task.WhenAll(args.FlushTasks);
            }
            return Task.CompletedTask;
        }
    }
}

namespace Platform.Logging
{
    /// <summary>
    /// Per-category logger that does no I/O itself. It decides whether an entry passes, builds a
    /// PlatformBatchLoggerMessage and queues it on the provider, whose background task writes it
    /// later.
    /// </summary>
    public class PlatformBatchLogger<TLoggerOptions> : ILogger where TLoggerOptions : PlatformBatchLoggerOptions, new()
    {
        private readonly PlatformBatchLoggerProvider<TLoggerOptions> _Provider;

        public PlatformBatchLogger(PlatformBatchLoggerProvider<TLoggerOptions> loggerProvider, string categoryName)
        {
            _Provider = loggerProvider;
            Category = categoryName;
            // The filter is resolved once here; OnConfigurationChanged replaces it after a reload.
            Filter = loggerProvider.GetFilter(categoryName);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not tracked. Callers get null, which a using statement accepts.
            return null;
        }

        public string Category { get; set; }

        public Func<string, LogLevel, bool> Filter { get; set; }

        public bool IsEnabled(LogLevel logLevel)
        {
            // The provider section's IsEnabled overrides the root value, and only an explicit true
            // enables logging. For example, root true and provider false disables this logger;
            // when both are unset, nothing is logged.
            if ((_Provider.ProviderOptions.IsEnabled ?? _Provider.LoggingOptions.IsEnabled) != true)
            {
                return false;
            }
            if (logLevel == LogLevel.None)
            {
                return false;
            }
            // A null filter disables every level.
            if (Filter == null)
            {
                return false;
            }
            return Filter(Category, logLevel);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Stamps the entry with the current time; the overload below takes a timestamp from
            // the caller.
            Log(DateTimeOffset.Now, logLevel, eventId, state, exception, formatter);
        }

        public void Log<TState>(DateTimeOffset timestamp, LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Checked before the formatter runs, so a disabled entry costs no string building.
            if (!IsEnabled(logLevel)) return;

            // The thread id and formatted text are captured on the logging thread, not when the
            // batch is written, and the timestamp is stored as local time.
            PlatformBatchLoggerMessage message = new PlatformBatchLoggerMessage()
            {
                Timestamp = timestamp.LocalDateTime,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                Category = Category,
                LogLevel = logLevel,
                EventId = eventId,
                Exception = exception,
                Message = formatter(state, exception)
            };

            // Returns without waiting. The entry may still be lost if the queue is full or adding
            // has been completed.
            _Provider.AddMessage(message);
        }
    }
}

namespace Platform.Logging
{
    /// <summary>
    /// Carries the caller's token to every provider and collects the tasks they add.
    /// </summary>
    public class PlatformBatchLoggerFlushEventArgs
    {
        /// <summary>
        /// Initialized up front, so handlers can add tasks without a null check.
        /// </summary>
        public List<Task> FlushTasks { get; set; } = new List<Task>();

        public PlatformBatchLoggerFlushEventArgs(CancellationToken cancellationToken = new CancellationToken())
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; private set; }
    }
}

namespace Platform.Logging
{
    /// <summary>
    /// One queued entry. The exception object is kept as is and formatted only by the writer.
    /// </summary>
    public class PlatformBatchLoggerMessage
    {
        public DateTime Timestamp { get; set; }
        public string Category { get; set; }
        public LogLevel LogLevel { get; set; }
        public EventId EventId { get; set; }
        public Exception Exception { get; set; }
        public string Message { get; set; }
        public int ThreadId { get; set; }
    }
}

namespace Platform.Logging
{
    /// <summary>
    /// Every setting is nullable so that an unset value falls through: provider section first, then
    /// the root section, then a default in the provider code. The defaults are the whole queue per
    /// batch, 4096 queued entries, 4 seconds between passes and 90 days of retention.
    /// </summary>
    public class PlatformBatchLoggerOptions
    {
        public int? BatchSize { get; set; }
        public int? BackgroundQueueSize { get; set; }
        public TimeSpan? FlushPeriod { get; set; }
        public bool? IsEnabled { get; set; }
        public string Path { get; set; }
        public int? RetentionInDays { get; set; }
    }
}

namespace Platform.Logging
{
    /// <summary>
    /// Subclasses supply SectionName, CreateLoggerImplementation and WriteMessagesAsync. They may
    /// also override OnConfigurationChanged and CleanupLoggingAsync.
    /// </summary>
    public abstract class PlatformBatchLoggerProvider<TLoggerOptions> : ILoggerProvider where TLoggerOptions : PlatformBatchLoggerOptions, new()
    {
        private Task _OutputTask;
        private IDisposable _OptionsMonitor;
        private BlockingCollection<PlatformBatchLoggerMessage> _MessageQueue;
        private CancellationTokenSource _CancellationTokenSource;
        private ConcurrentDictionary<string, PlatformBatchLogger<TLoggerOptions>> _Loggers;
        /// <summary>
        /// Applies when no LogLevel key matches any prefix of the category; it passes Information
        /// and above.
        /// </summary>
        private static Func<string, LogLevel, bool> DefaultFilter = (n, l) => l >= LogLevel.Information;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass of the output loop runs cleanup whenever
        /// retention is positive.
        /// </summary>
        private DateTime LastCleanup;
        /// <summary>
        /// One shared filter per level. None passes nothing; every other level passes itself and
        /// the levels above it.
        /// </summary>
        private static Dictionary<LogLevel, Func<string, LogLevel, bool>> LevelFilters = new Dictionary<LogLevel, Func<string, LogLevel, bool>>()
        {
            { LogLevel.None, (category, level) => false },
            { LogLevel.Trace, (category, level) => level >= LogLevel.Trace },
            { LogLevel.Debug, (category, level) => level >= LogLevel.Debug },
            { LogLevel.Information, (category, level) => level >= LogLevel.Information },
            { LogLevel.Warning, (category, level) => level >= LogLevel.Warning },
            { LogLevel.Error, (category, level) => level >= LogLevel.Error },
            { LogLevel.Critical, (category, level) => level >= LogLevel.Critical }
        };

        /// <summary>
        /// Name of the child section, such as "Http", that holds this provider's own options and
        /// LogLevel overrides.
        /// </summary>
        protected abstract string SectionName { get; }

        protected PlatformBatchLoggerProvider(IConfigurationSection configuration)
        {
            Configuration = configuration;
            // Created before OnConfigurationChanged runs, because that method iterates the
            // loggers.
            _Loggers = new ConcurrentDictionary<string, PlatformBatchLogger<TLoggerOptions>>();
            // This also runs the subclass override, before the subclass constructor body has run.
            OnConfigurationChanged();
            // Calls OnConfigurationChanged again after each configuration reload; the registration
            // is disposed in Dispose.
            _OptionsMonitor = Microsoft.Extensions.Primitives.ChangeToken.OnChange(configuration.GetReloadToken, OnConfigurationChanged);
            // The capacity is read once, after options are bound, so a later reload does not
            // resize the queue. With the value unset in both sections, it is 4096.
            _MessageQueue = new BlockingCollection<PlatformBatchLoggerMessage>(ProviderOptions.BackgroundQueueSize ?? LoggingOptions.BackgroundQueueSize ?? 4096);
            _CancellationTokenSource = new CancellationTokenSource();
            // The output loop runs on the thread pool from construction on.
            _OutputTask = Task.Run(() => OutputMessagesAsync(_CancellationTokenSource.Token));

            ILoggerExtensions.FlushRequested += ILoggerExtensions_FlushRequested;
        }

        /// <summary>
        /// Dispose(false) does nothing, so finalization releases nothing here.
        /// </summary>
        ~PlatformBatchLoggerProvider()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ILoggerExtensions.FlushRequested -= ILoggerExtensions_FlushRequested;
                // No entry is queued from here on, so the flush below ends.
                _MessageQueue.CompleteAdding();
                // Interrupts the TryTake wait or the Delay in the output loop.
                _CancellationTokenSource.Cancel();
                // Stops reloads from rebinding options while shutdown is in progress.
                _OptionsMonitor.Dispose();
                _OptionsMonitor = null;
                // Queued entries not yet written are written once the loop has ended. The loop
                // ends canceled, which is not rethrown.
                _OutputTask.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing).GetAwaiter().GetResult();
                // Drains on the calling thread, blocking until WriteMessagesAsync has run for
                // everything still queued.
                FlushMessagesAsync().GetAwaiter().GetResult();
                // Disposed only after both the loop and the flush are done with the token and the
                // queue.
                _CancellationTokenSource.Dispose();
                _MessageQueue.Dispose();
                _OutputTask.Dispose();
            }
        }

        public IConfigurationSection Configuration { get; private set; }
        public PlatformBatchLoggerOptions LoggingOptions { get; private set; }
        public TLoggerOptions ProviderOptions { get; private set; }

        protected virtual void OnConfigurationChanged()
        {
            // New instances are bound each time, so a key removed from configuration goes back to
            // unset instead of keeping its old value.
            LoggingOptions = new PlatformBatchLoggerOptions();
            Configuration.Bind(LoggingOptions);
            ProviderOptions = new TLoggerOptions();
            Configuration.GetSection(SectionName).Bind(ProviderOptions);
            foreach (var logger in _Loggers.Values)
            {
                // Existing loggers pick up the new LogLevel settings without being recreated.
                logger.Filter = GetFilter(logger.Category);
            }
        }

        public ILogger CreateLogger(string categoryName)
        {
            // The logger is built before the lookup. If the category already exists, the stored
            // logger is returned and the new one is discarded.
            return _Loggers.GetOrAdd(categoryName, CreateLoggerImplementation(categoryName));
        }

        internal abstract PlatformBatchLogger<TLoggerOptions> CreateLoggerImplementation(string categoryName);

        internal void AddMessage(PlatformBatchLoggerMessage message)
        {
            try
            {
                // After Dispose calls CompleteAdding, entries are skipped without a report.
                if (!_MessageQueue.IsAddingCompleted)
                {
                    // Does not block: on a full queue TryAdd returns false and the entry is lost,
                    // so logging never stalls the caller.
                    _MessageQueue.TryAdd(message);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions such as the InvalidOperationException that TryAdd throws if
                // adding completes between the check and the call.
                SimpleFileLogger.WriteLine(Configuration, "{0} Logger failed to add message: {1}", SectionName, ex.Message);
            }
        }

        /// <summary>
        /// Called with a non-empty batch, both by the output loop and by the final flush.
        /// </summary>
        protected abstract Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken token);

        /// <summary>
        /// The only consumer of the queue. Each pass waits for one entry, takes more without
        /// waiting up to the batch limit, and writes them. It then runs the daily cleanup and
        /// sleeps FlushPeriod, so entries logged during the sleep go out together on the next pass.
        /// </summary>
        private async Task OutputMessagesAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var messages = new List<PlatformBatchLoggerMessage>();

                // Waits up to 12 hours for the first entry; on timeout, the pass continues without
                // a write. A canceled token makes TryTake throw, which ends the task canceled.
                if (_MessageQueue.TryTake(out PlatformBatchLoggerMessage message, (int)TimeSpan.FromHours(12).TotalMilliseconds, cancellationToken))
                {
                    messages.Add(message);

                    // A batch holds up to BatchSize entries, the first included; unset means the
                    // whole queue.
                    int limit = ProviderOptions?.BatchSize ?? LoggingOptions?.BatchSize ?? Int32.MaxValue;
                    // Example: BatchSize 3 gives a limit of 3. The first entry is already in, and
                    // two more takes bring the limit down to 1, which ends the loop at 3 entries.
                    // A BatchSize of 0 or 1 writes single entries.
                    while(limit > 1 && _MessageQueue.TryTake(out message, 0, cancellationToken))
                    {
                        messages.Add(message);
                        limit--;
                    }

                    if (messages.Count > 0)
                    {
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            // Awaited, so batches are written one at a time and in queue order.
                            await WriteMessagesAsync(messages, cancellationToken);
                        }
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Zero or a negative value turns cleanup off.
                var retentionInDays = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 90;
                // Compares calendar dates, so cleanup runs at most once per local day, on the
                // first pass after the date changes.
                if (retentionInDays > 0 && LastCleanup.Date != DateTime.Now.Date)
                {
                    LastCleanup = DateTime.Now;
                    await CleanupLoggingAsync(retentionInDays);
                }

                // Read on every pass, so a reloaded FlushPeriod applies from the next wait.
                TimeSpan flushPeriod = ProviderOptions?.FlushPeriod ?? LoggingOptions?.FlushPeriod ?? TimeSpan.FromSeconds(4);
                // Throws on cancellation, ending the task canceled; Dispose waits for it.
                await Task.Delay(flushPeriod, cancellationToken);
            }
        }

        /// <summary>
        /// Each round takes everything present without waiting and writes it as one batch, ignoring
        /// BatchSize. Rounds repeat until one finds the queue empty.
        /// </summary>
        private async Task FlushMessagesAsync(CancellationToken cancellationToken = new CancellationToken())
        {
            List<PlatformBatchLoggerMessage> messages;

            while (true)
            {
                messages = new List<PlatformBatchLoggerMessage>();
                while(_MessageQueue.TryTake(out PlatformBatchLoggerMessage message, 0, cancellationToken))
                {
                    messages.Add(message);
                }

                if(messages.Count == 0)
                {
                    break;
                }

                await WriteMessagesAsync(messages, cancellationToken);
            }
        }

        /// <summary>
        /// The base version does nothing. The retention passed in is the resolved RetentionInDays,
        /// and only a positive value is passed.
        /// </summary>
        protected virtual Task CleanupLoggingAsync(int retention)
        {
            return Task.CompletedTask;
        }

        private void ILoggerExtensions_FlushRequested(object sender, PlatformBatchLoggerFlushEventArgs args)
        {
            // flush with two more seconds to spare
            TimeSpan flushPeriod = ProviderOptions?.FlushPeriod ?? LoggingOptions?.FlushPeriod ?? TimeSpan.FromSeconds(4);
            // Adds a delay of FlushPeriod plus two seconds, six seconds with the defaults, so the
            // caller waits out a full sleep of the output loop. Nothing is drained here.
            args.FlushTasks.Add(Task.Delay(flushPeriod + TimeSpan.FromSeconds(2), args.CancellationToken));
        }

        /// <summary>
        /// Returns a four-letter tag per level; None or any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected string GetLogLevelString(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return "trce";
                case LogLevel.Debug:
                    return "dbug";
                case LogLevel.Information:
                    return "info";
                case LogLevel.Warning:
                    return "warn";
                case LogLevel.Error:
                    return "fail";
                case LogLevel.Critical:
                    return "crit";
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel));
            }
        }

        /// <summary>
        /// Yields the category, then each shorter dotted prefix, then "Default". For example,
        /// "App.Data.Repo" gives "App.Data.Repo", "App.Data", "App", "Default". A null or empty
        /// category yields nothing.
        /// </summary>
        private IEnumerable<string> GetKeyPrefixes(string category)
        {
            while (!string.IsNullOrEmpty(category))
            {
                yield return category;
                var lastIndexOf = category.LastIndexOf('.');
                if (lastIndexOf == -1)
                {
                    yield return "Default";
                    break;
                }
                else
                {
                    category = category.Substring(0, lastIndexOf);
                }
            }
        }

        /// <summary>
        /// The most specific prefix with a parsable level wins. For each prefix, the
        /// SectionName:LogLevel key is tried before the root LogLevel key. If no prefix matches,
        /// DefaultFilter applies.
        /// </summary>
        internal Func<string, LogLevel, bool> GetFilter(string category)
        {
            var loggerSectionLogLevel = Configuration.GetSection(SectionName + ":LogLevel");
            var generalSectionLogLevel = Configuration.GetSection("LogLevel");
            foreach (var keyPrefix in GetKeyPrefixes(category))
            {
                var levelText = loggerSectionLogLevel.GetValue<string>(keyPrefix);
                if (string.IsNullOrEmpty(levelText))
                {
                    levelText = generalSectionLogLevel.GetValue<string>(keyPrefix);
                }
                // The match is case-insensitive, so "warning" matches Warning. A missing or
                // unparsable value moves on to the next shorter prefix.
                if (Enum.TryParse(levelText, true, out LogLevel logLevel))
                {
                    return LevelFilters[logLevel];
                }
            }
            return DefaultFilter;
        }
    }
}
