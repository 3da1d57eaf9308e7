/*
 * Signature for handlers notified when a batch logger flushes its entries.
 */
using System;

namespace Platform.Logging
{
    public delegate void PlatformBatchLoggerFlushEventHandler(Object sender, PlatformBatchLoggerFlushEventArgs args);
}
