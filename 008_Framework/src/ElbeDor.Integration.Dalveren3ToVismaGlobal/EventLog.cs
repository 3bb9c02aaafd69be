using System;

namespace ElbeDor.Integration
{
    /// <summary>
    /// Utility for event logging.
    /// </summary>
    public class EventLog
    {
        public static readonly string EventLogSource = "Global Integration";
        public static readonly string EventLogName = "ElbeDor";

        /// <summary>
        /// Values equal those of System.Diagnostics.EventLogEntryType, so the cast in Log maps them
        /// directly; renumbering breaks that mapping.
        /// </summary>
        public enum EventLogEntryType
        {
            /// <summary>The log indicates an error to be added.</summary>
            Error = 1,
            /// <summary>The log indicates a warning to be added.</summary>
            Warning = 2,
            /// <summary>The log indicates an information to be added.</summary>
            Information = 4,
        }

        public static void Log(EventLogEntryType entryType, string text, int eventId, short category = 0)
        {
            // Nothing is written, and no error is raised, when the source cannot be checked.
            if (!MyLogExists())
                return;

            System.Diagnostics.EventLog.WriteEntry(EventLogSource, text, (System.Diagnostics.EventLogEntryType)entryType, eventId, category);
        }

        protected static bool MyLogExists()
        {
            bool sourceExists = false;
            try
            {
                sourceExists = System.Diagnostics.EventLog.SourceExists(EventLogSource);
            }
            catch (Exception)
            {
                return false;
            }
            // A missing source is registered under the ElbeDor log before the first write.
            if (sourceExists == false)
                System.Diagnostics.EventLog.CreateEventSource(EventLogSource, EventLogName);

            return true;
        }
    }
}
