/*
 * Registers a PlatformHttpLoggerProvider built from the given configuration section as a singleton
 * ILoggerProvider. If construction throws, the error is reported and the builder is returned with
 * nothing added, so startup continues without HTTP logging.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


using Platform.Logging;
using Platform.Logging.HttpLogger;

namespace Platform.Logging
{
    public static class PlatformHttpLoggerExtensions
    {
        public static ILoggingBuilder AddPlatformHttpLogger(this ILoggingBuilder loggerFactory, Microsoft.Extensions.Configuration.IConfigurationSection section)
        {
            try
            {
                // The batch base constructor starts the background output loop here, at
                // registration.
                PlatformHttpLoggerProvider provider = new PlatformHttpLoggerProvider(section);
                // A factory registration, so that disposing the LoggerFactory disposes the provider.
                loggerFactory.Services.AddSingleton<ILoggerProvider>(services => provider);
            }
            catch (Exception ex)
            {
                SimpleFileLogger.WriteLine("Failed to add Platform Http Logger: {0}", ex.Message);
            }
            return loggerFactory;
        }
    }
}
