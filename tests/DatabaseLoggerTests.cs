using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.DatabaseLogger;
using Platform.Logging.Stubs;
using Xunit;

namespace Platform.Logging.Tests
{
    /// <summary>
    /// The connection string points at a TdsServer on a free local port, and the tests read the
    /// stored rows back from the SQLite file handed to it.
    /// </summary>
    public class DatabaseLoggerTests : IDisposable
    {
        private static readonly Action<ILoggingBuilder, IConfigurationSection> DatabaseLogger = (builder, section) => builder.AddPlatformDatabaseLogger(section);

        private readonly string _Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly int _Port = HttpLoggerTests.FreePort();

        public void Dispose()
        {
            // Pooled SQLite connections keep the database file open, so without this the folder
            // delete can fail on a file in use.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_Folder, true);
        }

        private string Database => Path.Combine(_Folder, "Logging.db");

        /// <summary>
        /// Without a pool, a failed connection isn't answered again from the pool's error for its
        /// blocking period.
        /// </summary>
        private IConfigurationRoot Configuration(params string[] settings)
        {
            // Connect Timeout=1 keeps the failing attempt short while nothing listens on the port.
            string connectionString = $"Data Source=127.0.0.1,{_Port};Initial Catalog=Logging;User ID=sa;Password=x;Encrypt=false;Connect Timeout=1;Pooling=false";
            // Appended after the caller's settings, so this connection string is the one used.
            return LoggingTests.Configuration(_Folder, settings.Concat(new[] { "Database:ConnectionString", connectionString }).ToArray());
        }

        private List<string> Rows(string columns)
        {
            using (var connection = new SqliteConnection($"Data Source={Database}"))
            using (var command = new SqliteCommand($"SELECT {columns} FROM Loggings ORDER BY rowid", connection))
            {
                connection.Open();
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // One string per row with the columns joined by "|"; ORDER BY rowid keeps
                        // insertion order.
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                }
                return rows;
            }
        }

        [Fact]
        public void EachEntryIsInsertedAsARow()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            // Rows store the thread that logged, so this is captured on the test thread, not the
            // writer's.
            int threadId = Environment.CurrentManagedThreadId;
            using (new TdsServer(_Port, Database))
            using (var factory = LoggingTests.Factory(Configuration("Database:ServerName", "db1"), DatabaseLogger))
            {
                var logger = factory.CreateLogger("Cat.One");
                logger.LogError(new EventId(3, "Ev"), new Exception("boom"), "first");
                factory.CreateLogger("Cat.Two").LogInformation("second");
                logger.Flush();
            }

            string process = $"db1|{Environment.ProcessId}|{threadId}";
            // Levels are stored as numbers (Error 4, Information 2); an entry without EventId has
            // 0, and its missing name and exception are NULL.
            Assert.Equal(new[] { process + "|Cat.One|4|3|Ev|System.Exception: boom|first", process + "|Cat.Two|2|0|NULL|NULL|second" },
                Rows("ServerName, ProcessId, ThreadId, Category, Level, EventId, coalesce(EventName, 'NULL'), coalesce(Exception, 'NULL'), Message"));
            Assert.All(Rows("LoggingDate"), date => Assert.InRange(DateTime.Parse(date), start, DateTime.Now));
        }

        [Fact]
        public void RowsOlderThanTheRetentionAreDeleted()
        {
            using (new TdsServer(_Port, Database))
            using (var provider = new PlatformDatabaseLoggerProvider(Configuration("RetentionInDays", "30").GetSection("Logging")))
            {
                var logger = (PlatformDatabaseLogger)provider.CreateLogger("Cat");
                // Dated 100 days back, beyond the 30-day retention, so only "current" remains once
                // the retention delete runs.
                logger.Log(DateTimeOffset.Now.AddDays(-100), LogLevel.Information, new EventId(), "old", null, (state, exception) => state);
                logger.LogInformation("current");
                logger.Flush();
            }

            Assert.Equal(new[] { "current" }, Rows("Message"));
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndLoggingGoesOn()
        {
            // Nothing listens at first, so the first write fails and is reported, and "lost" never
            // reaches the database.
            LoggingTests.LogBeforeAndAfterTheServerStarts(Configuration(), DatabaseLogger,
                "Database Logger Failed to write messages", () => new TdsServer(_Port, Database));

            Assert.Equal(new[] { "stored" }, Rows("Message"));
        }
    }
}
