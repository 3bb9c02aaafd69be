using System;

namespace ElbeDor.Integration
{
    public class EventLog
    {
        /// <summary>
        /// Values must stay equal to System.Diagnostics.EventLogEntryType, because Log converts by
        /// a plain cast.
        /// </summary>
        public enum EventLogEntryType
        {
            //
            // Summary:
            //     An error event. This indicates a significant problem the user should know about;
            //     usually a loss of functionality or data.
            Error = 1,
            //
            // Summary:
            //     A warning event. This indicates a problem that is not immediately significant,
            //     but that may signify conditions that could cause future problems.
            Warning = 2,
            //
            // Summary:
            //     An information event. This indicates a significant, successful operation.
            Information = 4
        }


        public static readonly string EventLogSource = "ViBu Integration";

        public static readonly string EventLogName = "ElbeDor";



        /// <summary>
        /// If the source cannot be checked, the entry is dropped without any error reaching the
        /// caller.
        /// </summary>
        public static void Log(EventLogEntryType entryType, string text, int eventId, short category = 0)
        {
            if (!MyLogExists())
            {
                return;
            }

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EventLog.WriteEntry(string, string, EventLogEntryType, int, short)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            System.Diagnostics.EventLog.WriteEntry(EventLogSource, text, (System.Diagnostics.EventLogEntryType)entryType, eventId, category);
#pragma warning restore CA1416
        }

        protected static bool MyLogExists()
        {
            bool sourceExists;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EventLog.SourceExists(string)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            // Any failure of the existence check disables logging for this call instead of
            // throwing.
            try
            {
                sourceExists = System.Diagnostics.EventLog.SourceExists(EventLogSource);
            }
            catch (Exception)
            {
                return false;
            }
            if (!sourceExists)
            {
                // This call is outside the try block, so a failure to create the source propagates
                // out of Log.
                System.Diagnostics.EventLog.CreateEventSource(EventLogSource, EventLogName);
            }
#pragma warning restore CA1416
            return true;
        }
    }
}
