/*
 * Checks two helpers used outside the service loop: the first write through Eventlogger only
 * creates the OMWatcher source in the JALBEVIK log, and RMSPing.PingGo returns the reply status
 * for a host that answers and "Fail" for one that cannot be resolved.
 */
using System.Diagnostics;
using EventLogger;
using Xunit;

namespace OMWatcher.Tests
{
    public class RMSPingAndEventloggerTests
    {
        [Fact]
        public void EventloggerCreatesTheSourceFirstThenWritesToJALBEVIK()
        {
            // Eventlogger's EventLog takes the event-log folder when it is first used.
            string folder = ServiceRun.NewFolder();
            ServiceRun.UseEventLog(folder);
            Eventlogger logger = new Eventlogger();

            // The level 3 call with id 15150 leaves no entry; the single entry asserted below
            // comes from the second call, whose level 2 is read back as Warning.
            logger.WriteToEventlog("only creates the source", 3, 15150);
            logger.WriteToEventlog("kept", 2, 15151);

            EventLogEntry entry = Assert.Single(ServiceRun.Events(folder));
            Assert.Equal("kept", entry.Message.Trim());
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            Assert.Equal(15151, entry.InstanceId);
            Assert.Equal("OMWatcher", entry.Source);
        }

        [Fact]
        public void PingGoGivesTheReplyStatusOrFail()
        {
            RMSPing.RMSPing ping = new RMSPing.RMSPing();

            Assert.Equal("Success", ping.PingGo("localhost"));
            // Names under the reserved .invalid top-level domain never resolve.
            Assert.Equal("Fail", ping.PingGo("rms.invalid"));
        }
    }
}
