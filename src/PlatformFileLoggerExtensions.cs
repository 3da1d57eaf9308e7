/*
 * Registers a PlatformFileLoggerProvider built from the given configuration section as a singleton
 * ILoggerProvider. If construction throws, the error is reported and the builder is returned with
 * nothing added, so startup continues without file logging.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;


using Platform.Logging;
using Platform.Logging.FileLogger;

namespace Platform.Logging
{
    public static class PlatformFileLoggerExtensions
    {
        public static ILoggingBuilder AddPlatformFileLogger(this ILoggingBuilder loggerFactory, Microsoft.Extensions.Configuration.IConfigurationSection section)
        {
            try
            {
                // The batch base constructor starts the background output loop here, at
                // registration.
                PlatformFileLoggerProvider provider = new PlatformFileLoggerProvider(section);
                // A factory registration, so that disposing the LoggerFactory disposes the provider.
                loggerFactory.Services.AddSingleton<ILoggerProvider>(services => provider);
            }
            catch (Exception ex)
            {
                SimpleFileLogger.WriteLine("Failed to add Platform File Logger: {0}", ex.Message);
            }
            return loggerFactory;
        }
    }
}
