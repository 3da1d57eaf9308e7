using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.FileLogger;
using Platform.Logging.InteractiveLogger;
using Xunit;

// Console output, the interactive subscribers, Flush and the current directory are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Platform.Logging.Tests
{
    /// <summary>
    /// Each test gets its own temp folder and a subscription that collects every interactive batch
    /// into _Batches.
    /// </summary>
    public class LoggingTests : IDisposable
    {
        private static readonly Action<ILoggingBuilder, IConfigurationSection> Interactive = (builder, section) => builder.AddPlatformInteractiveLogger(section);
        private static readonly Action<ILoggingBuilder, IConfigurationSection> FileLogger = (builder, section) => builder.AddPlatformFileLogger(section);

        private readonly string _Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<PlatformBatchLoggerMessage[]> _Batches = new List<PlatformBatchLoggerMessage[]>();
        private readonly PlatformInteractiveLoggerSubscription _Subscription = new PlatformInteractiveLoggerSubscription();

        public LoggingTests()
        {
            _Subscription.Raised += (sender, args) =>
            {
                // Raised fires on the logger's background loop while the test thread reads
                // _Batches.
                lock (_Batches)
                {
                    _Batches.Add(args.Messages);
                }
            };
        }

        public void Dispose()
        {
            _Subscription.Dispose();
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// The configuration with a "Logging" section: enabled, FlushPeriod 0.1 s, Path the given
        /// folder, then the given key and value pairs.
        /// </summary>
        internal static IConfigurationRoot Configuration(string folder, params string[] settings)
        {
            var values = new Dictionary<string, string>
            {
                ["Logging:IsEnabled"] = "true",
                ["Logging:FlushPeriod"] = "00:00:00.1",
                ["Logging:Path"] = folder
            };
            // Settings come as key and value pairs and overwrite the defaults above; a null value
            // leaves the key with no value.
            for (int i = 0; i < settings.Length; i += 2)
            {
                values["Logging:" + settings[i]] = settings[i + 1];
            }
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }

        internal static ILoggerFactory Factory(IConfigurationRoot configuration, Action<ILoggingBuilder, IConfigurationSection> add)
        {
            // A Trace minimum leaves all filtering to the providers' configured levels.
            return LoggerFactory.Create(builder => add(builder.SetMinimumLevel(LogLevel.Trace), configuration.GetSection("Logging")));
        }

        internal static void LogAndFlush(IConfigurationRoot configuration, Action<ILoggingBuilder, IConfigurationSection> add, Action<ILogger> log)
        {
            using (var factory = Factory(configuration, add))
            {
                var logger = factory.CreateLogger("Cat");
                log(logger);
                // Flushed inside the using so the entries are written before the factory is
                // disposed.
                logger.Flush();
            }
        }

        /// <summary>
        /// Logs an entry while the provider's server is missing, finds the provider's line in the
        /// error log, then starts the server and logs "stored".
        /// </summary>
        internal static void LogBeforeAndAfterTheServerStarts(IConfigurationRoot configuration, Action<ILoggingBuilder, IConfigurationSection> add, string error, Func<IDisposable> startServer)
        {
            IDisposable server = null;
            LogAndFlush(configuration, add, logger =>
            {
                logger.LogInformation("lost");
                // Waits for the failed write, so the error log exists when it is read.
                logger.Flush();
                Assert.Contains(error, File.ReadAllText(Path.Combine(configuration["Logging:Path"], "LoggingErrors.log")));

                // Started inside the same factory, so the provider recovers without being rebuilt.
                server = startServer();
                logger.LogInformation("stored");
            });
            // Disposed only after the factory, so the final flush of "stored" still reaches the
            // server.
            server.Dispose();
        }

        /// <summary>
        /// The current directory is process-wide; the finally restores it even when the action
        /// throws, before the temp folder is deleted.
        /// </summary>
        private void InFolder(Action action)
        {
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(_Folder);
            try
            {
                action();
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        /// <summary>
        /// Thrown rather than only constructed so the exception carries a stack trace, which the
        /// output checks as "at" lines.
        /// </summary>
        private static Exception Thrown()
        {
            try
            {
                throw new Exception("boom");
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        private string Today(string suffix = "")
        {
            return Path.Combine(_Folder, $"Logging_{DateTime.Now:yyyy-MM-dd}{suffix}.log");
        }

        [Fact]
        public void ConsoleWritesLevelTimeFirstLineCategoryLineAndException()
        {
            string Run(params string[] settings)
            {
                var writer = new StringWriter();
                Console.SetOut(writer);
                LogAndFlush(Configuration(_Folder, settings), (builder, section) => builder.AddPlatformConsoleLogger(section),
                    logger => logger.LogWarning(new EventId(7, "Ev"), Thrown(), "first\nsecond"));
                return writer.ToString();
            }
            // Console.Out is process-wide and must be restored whatever the assertions do.
            var original = Console.Out;
            try
            {
                var lines = Run().Split(Environment.NewLine);
                // Level prefix, the time with five fractional digits, then only the message's
                // first line.
                Assert.Matches(@"^warn: \d\d:\d\d:\d\d\.\d{5} first$", lines[0]);
                // Six-space indent, the event id padded to five digits, the event name in
                // brackets, then the category.
                Assert.Equal("      00007 [Ev] Cat", lines[1]);
                Assert.Equal("      System.Exception: boom", lines[2]);
                Assert.StartsWith("         at ", lines[3]);
                Assert.DoesNotContain("[Ev] Cat", Run("Console:ShowCategoryInformation", "false"));
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        [Fact]
        public void FileAppendsHeaderAndIndentedLinesInTheStartupFolderWhenNoPathIsSet()
        {
            // With no Path the file is written in the current directory, here the temp folder set
            // by InFolder.
            InFolder(() => LogAndFlush(Configuration(null), FileLogger,
                logger => logger.LogError(new EventId(3, "Ev"), Thrown(), "one\r\ntwo")));

            var lines = File.ReadAllLines(Today());
            Assert.Matches(@"^fail \d\d:\d\d:\d\d\.\d{5} Cat 3 Ev$", lines[0]);
            // Message lines, split on "\r\n" too, and the exception are indented five spaces;
            // stack frames go further.
            Assert.Equal(new[] { "     one", "     two", "     System.Exception: boom" }, lines.Skip(1).Take(3));
            Assert.StartsWith("        at ", lines[4]);
        }

        [Fact]
        public void FileAtItsLimitIsRenamedToTheFirstFreeNumberedName()
        {
            File.WriteAllText(Today(), "old");
            File.WriteAllText(Today("_0001"), "older");

            // The 3-byte "old" file is already at the 3-byte limit, so it is renamed to _0002
            // because _0001 is taken, and "new" starts a fresh file.
            LogAndFlush(Configuration(_Folder, "File:FileSizeLimit", "3"), FileLogger, logger => logger.LogInformation("new"));

            Assert.Equal("old", File.ReadAllText(Today("_0002")));
            Assert.Contains("new", File.ReadAllText(Today()));
        }

        [Fact]
        public void FileRetentionDeletesLogsNamedBeforeTodayLessTheRetention()
        {
            string Named(int daysBack) => Path.Combine(_Folder, $"Logging_{DateTime.Now.AddDays(-daysBack):yyyy-MM-dd}.log");
            // Retention goes by the date in the file name: 31 days back is deleted, 29 is kept.
            File.WriteAllText(Named(31), "");
            File.WriteAllText(Named(29), "");

            LogAndFlush(Configuration(_Folder, "RetentionInDays", "30"), FileLogger, logger => logger.LogInformation("a"));

            Assert.False(File.Exists(Named(31)));
            Assert.True(File.Exists(Named(29)));
        }

        [Fact]
        public void InteractiveSubscribersOfEverySubscriptionGetEachBatchUntilDisposed()
        {
            var second = new PlatformInteractiveLoggerSubscription();
            int secondCount = 0;
            // Registered twice around the other subscription's handler, so each entry is counted
            // twice.
            second.Raised += (sender, args) => secondCount += args.Messages.Length;
            // The two subscriptions' handlers interleave in the shared list.
            _Subscription.Raised += (sender, args) => { };
            second.Raised += (sender, args) => secondCount += args.Messages.Length;

            LogAndFlush(Configuration(_Folder), Interactive, logger =>
            {
                logger.LogInformation("a");
                // Flushed while second is still subscribed, so "a" reaches both its handlers: 2 in
                // all.
                logger.Flush();
                // After this second gets nothing, so "b" adds nothing to secondCount.
                second.Dispose();
                logger.LogInformation("b");
            });

            Assert.Equal(new[] { "a", "b" }, _Batches.SelectMany(batch => batch).Select(message => message.Message));
            Assert.Equal(2, secondCount);
        }

        [Fact]
        public void LevelComesFromTheCategoryItsPrefixesThenDefaultProviderSectionFirst()
        {
            // Each name from the full category down through its dot prefixes is looked up in
            // Interactive first, then in the shared section; the first parsable level wins, else
            // Default.
            using var factory = Factory(Configuration(_Folder,
                "LogLevel:Default", "Warning", "LogLevel:A", "Trace", "LogLevel:A.B", "Debug",
                "Interactive:LogLevel:A", "Error", "Interactive:LogLevel:A.B.C", "loud"), Interactive);
            bool Enabled(string category, LogLevel level) => factory.CreateLogger(category).IsEnabled(level);

            // The unparsable A.B.C is skipped for A.B.
            Assert.True(Enabled("A.B.C", LogLevel.Debug));
            Assert.False(Enabled("A.B.C", LogLevel.Trace));
            Assert.False(Enabled("A.X", LogLevel.Warning));
            Assert.True(Enabled("A.X", LogLevel.Error));
            Assert.False(Enabled("Other", LogLevel.Information));
            Assert.True(Enabled("Other", LogLevel.Warning));
        }

        [Fact]
        public void NothingIsLoggedUnlessIsEnabledIsTrueProviderSectionFirst()
        {
            bool InformationOnly(params string[] settings)
            {
                using var factory = Factory(Configuration(_Folder, settings), Interactive);
                var logger = factory.CreateLogger("A");
                return logger.IsEnabled(LogLevel.Information) && !logger.IsEnabled(LogLevel.Debug);
            }

            Assert.True(InformationOnly());
            // IsEnabled must be exactly true; a missing value turns the provider off.
            Assert.False(InformationOnly("IsEnabled", null));
            Assert.False(InformationOnly("Interactive:IsEnabled", "false"));
            // The provider's own IsEnabled overrides the shared one.
            Assert.True(InformationOnly("IsEnabled", "false", "Interactive:IsEnabled", "true"));
        }

        [Fact]
        public void ReloadRebuildsOptionsAndRefreshesFilters()
        {
            var configuration = Configuration(_Folder);
            using var factory = Factory(configuration, Interactive);
            var logger = factory.CreateLogger("A");
            Assert.False(logger.IsEnabled(LogLevel.Debug));

            configuration["Logging:LogLevel:A"] = "Debug";
            // The same logger picks up the new level after Reload, with no new factory.
            configuration.Reload();
            Assert.True(logger.IsEnabled(LogLevel.Debug));

            configuration["Logging:IsEnabled"] = "false";
            configuration.Reload();
            // With IsEnabled false even Error is off.
            Assert.False(logger.IsEnabled(LogLevel.Error));
        }

        [Fact]
        public void BatchesHoldUpToBatchSizeEntriesOneEachFlushPeriod()
        {
            LogAndFlush(Configuration(_Folder, "BatchSize", "2", "FlushPeriod", "00:00:00.5"), Interactive, logger =>
            {
                logger.LogInformation("first");
                // Once the first batch is written the loop waits a FlushPeriod, so the next five
                // are all queued before it takes any of them.
                Assert.True(SpinWait.SpinUntil(() => _Batches.Count == 1, 1000));
                for (int i = 0; i < 5; i++)
                {
                    logger.LogInformation("{Index}", i);
                }
            });

            Assert.Equal(new[] { 1, 2, 2, 1 }, _Batches.Select(batch => batch.Length));
        }

        [Fact]
        public async System.Threading.Tasks.Task FlushReturnsAfterOneFlushPeriodPlusTwoSecondsWithEntriesWritten()
        {
            using var factory = Factory(Configuration(_Folder, "FlushPeriod", "00:00:01"), Interactive);
            var logger = factory.CreateLogger("A");
            logger.LogInformation("a");

            var watch = Stopwatch.StartNew();
            await logger.FlushAsync();

            // FlushPeriod 1 s plus two seconds, less 0.1 s for timing; the entry is already
            // delivered when Flush returns.
            Assert.InRange(watch.Elapsed.TotalSeconds, 2.9, 5);
            Assert.Single(_Batches);
        }

        [Fact]
        public void AnEntryLoggedWithItsOwnTimeCarriesThatTime()
        {
            var time = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
            using (var provider = new PlatformInteractiveLoggerProvider(Configuration(_Folder).GetSection("Logging")))
            {
                var logger = (PlatformInteractiveLogger)provider.CreateLogger("A");
                logger.Log(time, LogLevel.Information, new EventId(), "a", null, (state, exception) => state);
                logger.Flush();
            }

            // The timestamp is the given offset converted to local time.
            Assert.Equal(time.LocalDateTime, _Batches.Single().Single().Timestamp);
        }

        [Fact]
        public void FailuresGoToTheErrorLogOfTheSectionsPathOrOfTheDefaultFolder()
        {
            // A throwing handler makes the batch write fail, which is then reported as "Failed to
            // write messages".
            _Subscription.Raised += (sender, args) => throw new InvalidOperationException("boom");
            LogAndFlush(Configuration(_Folder), Interactive, logger => logger.LogInformation("a"));
            Assert.Contains("Interactive Logger Failed to write messages: boom", File.ReadAllText(Path.Combine(_Folder, "LoggingErrors.log")));

            // A provider that can't be built is reported by its extension in the default folder.
            InFolder(() => Factory(Configuration(_Folder, "BackgroundQueueSize", "0"), FileLogger).Dispose());
            // Where c:\logging is rooted, Path.Combine drops _Folder; elsewhere it is a relative
            // name inside _Folder, the current directory during InFolder.
            Assert.Contains("Failed to add Platform File Logger", File.ReadAllText(Path.Combine(_Folder, @"c:\logging", "LoggingErrors.log")));
        }

        [Fact]
        public void DisposingAProviderOrTheFactoryEndsItsLoopAndItsFlushSubscription()
        {
            // Disposing a provider that never logged must still return.
            new PlatformFileLoggerProvider(Configuration(_Folder).GetSection("Logging")).Dispose();

            var factory = Factory(Configuration(_Folder, "FlushPeriod", "00:00:05"), Interactive);
            var logger = factory.CreateLogger("A");
            factory.Dispose();

            var watch = Stopwatch.StartNew();
            // After the factory is disposed, Flush returns at once instead of waiting out the 5 s
            // FlushPeriod.
            logger.Flush();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1));
        }
    }
}
