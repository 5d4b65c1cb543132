/*
 * Runs the whole service against a prepared RMS table and checks, per scenario, the event ids
 * written to JALBEVIK, the table after the service has acted, and the mails caught on
 * localhost:25. Each test builds its own ServiceRun and waits on an effect it can see, then sleeps
 * a few poll intervals where it must show that nothing more happens.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace OMWatcher.Tests
{
    // The service as the program joins it, under mono-service, against the stand-in RMS table.
    public class ServiceTests
    {
        /// <summary>
        /// All three services Auto and Running, the state the repair tests expect the table to end
        /// in.
        /// </summary>
        const string AllRunning = "OMSDK Auto Running\nOMCFG Auto Running\nHealthService Auto Running\n";

        [Fact]
        public void FailingPingAlertsOnceAndMailsUntilTheCounterReArms()
        {
            // The table's OMSDK row stays Stopped throughout, so no service is touched while the
            // ping fails.
            using (ServiceRun run = new ServiceRun("rms.invalid", "OMSDK Auto Stopped\n", "True"))
            {
                ServiceRun.WaitFor(() => run.ReceivedMails().Count == 1);
                string mail = run.ReceivedMails()[0];
                Assert.Contains("Subject: PingFailSubject |||rms.invalid", mail);
                Assert.Contains("PingFailBody |||rms.invalid", mail);
                Assert.Equal(new long[] { 15151 }, run.EventIds());

                // Five intervals bring no second mail, yet one follows later with a second 15151,
                // so the alert is not sent on every failed tick but does repeat.
                Thread.Sleep(5 * ServiceRun.PollInterval);
                Assert.Single(run.ReceivedMails());
                ServiceRun.WaitFor(() => run.ReceivedMails().Count == 2);
                Assert.Equal(new long[] { 15151, 15151 }, run.EventIds());
                Assert.Equal(new[] { "OMSDK Auto Stopped" }, run.Table());
            }
        }

        [Fact]
        public void StartModeNotAutoIsRepairedAndConfirmedForThatServiceOnly()
        {
            // Only OMSDK is Manual; the other rows must come back unchanged and no mail is sent
            // because every service is Running.
            using (ServiceRun run = new ServiceRun("localhost", AllRunning.Replace("OMSDK Auto", "OMSDK Manual"), "False"))
            {
                ServiceRun.WaitFor(() => run.EventIds().Contains(15153));
                Thread.Sleep(3 * ServiceRun.PollInterval);

                Assert.Equal(new long[] { 15152, 15153 }, run.EventIds());
                Assert.Contains("OMSDK service has successfully been set to Automatic", run.Events()[1].Message);
                Assert.Equal(AllRunning.Trim().Split('\n'), run.Table());
                Assert.Empty(run.ReceivedMails());
            }
        }

        [Fact]
        public void StoppedAndPausedServicesAreRecoveredAndMailed()
        {
            // A Manual service that is stopped, an Auto one that is stopped and an Auto one that
            // is paused.
            using (ServiceRun run = new ServiceRun("localhost", "OMSDK Manual Stopped\nOMCFG Auto Stopped\nHealthService Auto Paused\n", "False"))
            {
                ServiceRun.WaitFor(() => run.ReceivedMails().Count == 3);

                Assert.Equal(AllRunning.Trim().Split('\n'), run.Table());
                // The two 15155 entries at indexes 4 and 5 carry the recoveries of OMCFG and
                // HealthService, and the mails follow the table's order.
                Assert.Equal(new long[] { 15152, 15153, 15154, 15154, 15155, 15155 }, run.EventIds());
                Assert.Contains("recovered the OMCFG service which had Stopped", run.Events()[4].Message);
                Assert.Contains("recovered the HealthService service which had Paused", run.Events()[5].Message);
                string[] mails = run.ReceivedMails().ToArray();
                Assert.Contains("Subject: StopNotAutoSubject OMSDK|Stopped|Manual|localhost", mails[0]);
                Assert.Contains("StopNotAutoBody OMSDK|Stopped|Manual|localhost", mails[0]);
                Assert.Contains("Subject: StoppedSubject OMCFG|Stopped|", mails[1]);
                Assert.Contains("Subject: StoppedSubject HealthService|Paused|", mails[2]);
            }
        }

        [Fact]
        public void AServiceThatDoesNotReachRunningIsReportedAndTheOthersAreStillChecked()
        {
            // OMSDK stops again as it is started; the ticks that come while it is waited for are skipped.
            using (ServiceRun run = new ServiceRun("localhost", "OMSDK Auto Stopped Stopped\nOMCFG Auto Running\nHealthService Auto Paused\n", "False"))
            {
                ServiceRun.WaitFor(() => run.ReceivedMails().Count == 1);

                // The second 15154 carries OMSDK's timeout, and HealthService is still recovered
                // and mailed afterwards.
                Assert.Equal(new long[] { 15154, 15154, 15155 }, run.EventIds().Take(3));
                Assert.Contains("OMSDK did not reach Running", run.Events()[1].Message);
                Assert.Contains("Subject: StoppedSubject HealthService|Paused|", run.ReceivedMails()[0]);
            }
        }

        [Fact]
        public void AnRmsThatCannotBeQueriedIsReported()
        {
            // No table file exists, so the first query throws and is logged as 15150.
            using (ServiceRun run = new ServiceRun("localhost", null, "False"))
            {
                ServiceRun.WaitFor(() => run.EventIds().Length > 0);

                Assert.Equal(15150, run.EventIds()[0]);
                Assert.Contains("An error has occured whilst querying the OpsMgr services on the RMS", run.Events()[0].Message);
            }
        }
    }
}
