/*
 * Signature for handlers that receive interactive logger events with their arguments.
 */
using System;

namespace Platform.Logging.InteractiveLogger
{
    public delegate void PlatformInteractiveLoggerEventHandler(Object sender, PlatformInteractiveLoggerEventArgs args);
}
