/*
 * Writes a message to the Windows event log under a fixed source, turning an integer code into the
 * entry type.
 */
namespace EventLogger
{
    using System.Diagnostics;

    public class Eventlogger
    {

        /// <summary>
        /// Static, so every instance shares this one log object, and its Source is set again before
        /// each write.
        /// </summary>
        private static EventLog myLog = new EventLog();
        
        public void WriteToEventlog(string sEvent, int sType, int sEventID)
        {
            string sSource = "OMWatcher";
            string sLog = "JALBEVIK";
            

            // If the source is missing, this call only registers it and drops the message, so
            // entries start appearing from the next call.
            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }
            else
            {
                myLog.Source = sSource;
                // Codes 1 to 5 map to Error, Warning, Information, FailureAudit and SuccessAudit;
                // any other value writes nothing.
                switch (sType)
                {
                    case 1:
                        myLog.WriteEntry(sEvent, EventLogEntryType.Error, sEventID);
                        break;
                    case 2:
                        myLog.WriteEntry(sEvent, EventLogEntryType.Warning, sEventID);
                        break;
                    case 3:
                        myLog.WriteEntry(sEvent, EventLogEntryType.Information, sEventID);
                        break;
                    case 4:
                        myLog.WriteEntry(sEvent, EventLogEntryType.FailureAudit, sEventID);
                        break;
                    case 5:
                        myLog.WriteEntry(sEvent, EventLogEntryType.SuccessAudit, sEventID);
                        break;
                }
            }

        }
    }
}
