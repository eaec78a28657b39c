namespace SystemMigration.Analytics
{
    /// <summary>
    /// No Op class for Analytics Client
    /// </summary>
    public class NoOpAnalyticsClient: IAnalyticsClient
    {
        /// <summary>
        /// Ignores the opt-in; no userid is created or sent
        /// </summary>
        public void UserOptedIn()
        {

        }
        /// <summary>
        /// Ignores the event; nothing is sent
        /// </summary>
        /// <param name="event">Event data</param>
        public void SendEvent(Event @event)
        {

        }
        /// <summary>
        /// Ignores the events; nothing is sent
        /// </summary>
        /// <param name="events"></param>
        public void SendEvents(Event[] events)
        {

        }
        /// <summary>
        /// Returns immediately; there is nothing to wait for.
        /// </summary>
        public void WaitForCompletion()
        {

        }
    }
}
