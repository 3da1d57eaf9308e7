/*
 * Appends local-time-stamped, string.Format-built lines to LoggingErrors.log in the folder from
 * the section's "Path" value, or a fixed default folder when none is given.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace Platform.Logging
{
    public static class SimpleFileLogger
    {
        public static void WriteLine(string format, params object[] args)
        {
            // A null section makes the path lookup fall through to the default folder.
            WriteLine(null, format, args);
        }

        public static void WriteLine(IConfigurationSection configSection, string format, params object[] args)
        {
            // Any failure here, such as a bad format string or an I/O error, is discarded, so
            // logging never throws to the caller.
            try
            {
                format = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffff") + " " + string.Format(format, args);
                var filePath = configSection?.GetValue<string>("Path");
                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = @"c:\logging";
                }

                // File.AppendAllText creates a missing file but not its folder, so the folder is
                // created first.
                if (!Directory.Exists(filePath))
                    Directory.CreateDirectory(filePath);

                filePath = Path.Combine(filePath, "LoggingErrors.log");
                File.AppendAllText(filePath, format + "\r\n");
            }
            catch (Exception)
            { }
        }
    }
}
