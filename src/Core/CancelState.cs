namespace EvbeZo.Core
{
    /// <summary>
    /// Shared flag through which a running profile is asked to stop.
    /// </summary>
    internal class CancelState
    {
        private volatile bool cancelled;

        internal void Cancel()
        {
            cancelled = true;
        }

        internal bool IsCancelled()
        {
            return cancelled;
        }
    }
}
