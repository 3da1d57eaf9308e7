namespace Platform.Logging.InteractiveLogger
{
    /// <summary>
    /// Handlers added here are shared process-wide; disposing removes this instance's handlers from
    /// the shared list.
    /// </summary>
    public class PlatformInteractiveLoggerSubscription
    {
        private bool disposedValue;
        private static PlatformInteractiveLoggerEventHandler _GlobalEvents;
        private PlatformInteractiveLoggerEventHandler _InstanceEvents;

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Clean up when this instance is being disposed (no need to check for finalize)
                    // One handler at a time, as they need not stand together in the global list.
                    foreach (PlatformInteractiveLoggerEventHandler handler in _InstanceEvents?.GetInvocationList() ?? [])
                    {
                        _GlobalEvents -= handler;
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Each handler is stored in both lists so Dispose knows which ones to take out of the
        /// global list.
        /// </summary>
        public event PlatformInteractiveLoggerEventHandler Raised
        {
            add
            {
                _GlobalEvents += value;
                _InstanceEvents += value;
            }
            remove
            {
                _GlobalEvents -= value;
                _InstanceEvents -= value;
            }
        }

        public void RaiseEvent(object sender, PlatformInteractiveLoggerEventArgs args)
        {
            // Raises every subscriber across all instances, not just this one's.
            _GlobalEvents?.Invoke(sender, args);
        }
    }
}
