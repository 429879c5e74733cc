using System.ServiceModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    /// <summary>
    /// Callbacks run without the synchronization context, so handlers may execute on a worker
    /// thread and must marshal UI work themselves.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class CQReXchangeCallback : ICQReXchangeCallback
    {
        #region Public Methods
        public delegate void HasLogEventsHandler();

        /// <summary>
        /// Static event: every callback instance raises the same subscribers.
        /// </summary>
        public static event HasLogEventsHandler HasLogEvents;

        public void OnHasLogEvents()
        {
            // Exceptions from handlers are swallowed so a failing subscriber cannot fault the
            // service callback channel, nor keep the next subscriber from being called.
            foreach (HasLogEventsHandler handler in HasLogEvents?.GetInvocationList() ?? new System.Delegate[0])
            {
                try
                {
                    handler();
                }
                catch { }
            }
        }
        #endregion
    }
}
