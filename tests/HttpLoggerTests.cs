using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Platform.Logging.Stubs;
using Xunit;

namespace Platform.Logging.Tests
{
    /// <summary>
    /// Each test gets its own temp folder, removed on dispose.
    /// </summary>
    public class HttpLoggerTests : IDisposable
    {
        private static readonly Action<ILoggingBuilder, IConfigurationSection> HttpLogger = (builder, section) => builder.AddPlatformHttpLogger(section);

        private readonly string _Folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused port; the listener is stopped so the
        /// caller can bind that port itself.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void EntriesArePostedAsAJsonArrayWithTheirFields()
        {
            int port = FreePort();
            string received = Path.Combine(_Folder, "received.log");
            int threadId = 0;
            // The collector's file holds one JSON object per line, one per posted entry.
            using (new HttpCollector(port, received))
            {
                LoggingTests.LogAndFlush(LoggingTests.Configuration(_Folder, "Http:Url", $"http://127.0.0.1:{port}/", "Http:ServerName", "web1"), HttpLogger, logger =>
                {
                    // Captured inside the callback, because each entry records the thread that
                    // logged it.
                    threadId = Environment.CurrentManagedThreadId;
                    logger.LogError(new Exception("boom"), "first");
                    logger.LogWarning(new EventId(5, "Ev"), "second");
                });
                // The batch's connection is closed once it is posted.
                Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), connection => connection.RemoteEndPoint.Port == port && connection.State == TcpState.Established);
            }

            var entries = File.ReadAllLines(received).Select(JObject.Parse).ToArray();
            string Fields(JObject entry) => string.Join("|", new[] { "Server", "ProcessId", "ThreadId", "Category", "LogLevel", "EventId", "EventName", "Exception", "Message" }.Select(key => (string)entry[key]));
            string process = $"web1|{Environment.ProcessId}|{threadId}|Cat";
            // LogLevel is numeric (Error 4, Warning 3), EventId defaults to 0, and a missing
            // EventName or Exception reads as empty.
            Assert.Equal(new[] { process + "|4|0||System.Exception: boom|first", process + "|3|5|Ev||second" }, entries.Select(Fields));
            // The level is posted as a JSON integer, not as its name.
            Assert.Equal(JTokenType.Integer, entries[0]["LogLevel"].Type);
        }

        [Fact]
        public void AFailedPostIsReportedAndLoggingGoesOn()
        {
            int port = FreePort();
            string received = Path.Combine(_Folder, "received.log");
            LoggingTests.LogBeforeAndAfterTheServerStarts(LoggingTests.Configuration(_Folder, "Http:Url", $"http://127.0.0.1:{port}/"), HttpLogger,
                "Http Logger Failed to write messages", () => new HttpCollector(port, received));

            // Only "stored" arrives; "lost", whose post failed, is not sent again.
            Assert.Equal("stored", (string)JObject.Parse(File.ReadAllLines(received).Single())["Message"]);
        }
    }
}
