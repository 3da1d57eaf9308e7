/*
 * Registers a PlatformDatabaseLoggerProvider built from the given configuration section as a
 * singleton ILoggerProvider. The provider is built now, at registration, rather than on first
 * resolve. If its constructor throws, the error is reported and the builder is returned with
 * nothing added, so startup goes on without this logger.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


using Platform.Logging;
using Platform.Logging.DatabaseLogger;

namespace Platform.Logging
{
    public static class PlatformDatabaseLoggerExtensions
    {
        public static ILoggingBuilder AddPlatformDatabaseLogger(this ILoggingBuilder builder, Microsoft.Extensions.Configuration.IConfigurationSection section)
        {
            try
            {
                PlatformDatabaseLoggerProvider provider = new PlatformDatabaseLoggerProvider(section);
                // A factory registration, so that disposing the LoggerFactory disposes the provider.
                builder.Services.AddSingleton<ILoggerProvider>(services => provider);
            }
            catch (Exception ex)
            {
                SimpleFileLogger.WriteLine("Failed to add Database Logger: {0}", ex.Message);
            }
            return builder;
        }
    }
}
