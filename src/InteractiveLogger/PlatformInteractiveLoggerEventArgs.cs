/*
 * Carries one batch of entries to interactive event handlers.
 */
using System;

namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLoggerEventArgs : EventArgs
    {
        public PlatformBatchLoggerMessage[] Messages { get; set; }
    }
}
