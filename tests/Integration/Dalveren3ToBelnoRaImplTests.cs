/*
 * Drives the whole BelnoRa transfer through BelnoRaIntegrationRun and judges it by the run's
 * events, logged errors and recorded last transfer times. An unreachable Dalveren 3 is logged as
 * an error while TransferAll still returns null. A denied login is returned as an exception
 * instead. In both failure cases no transfer step records a time.
 */
using System;
using System.IO;
using System.Linq;
using ElbeDor.Integration.Tests.Support;
using Xunit;

namespace ElbeDor.Integration.Tests.Integration
{
    public class Dalveren3ToBelnoRaImplTests
    {
        [Fact]
        public void TransferAllRunsEveryTransferStepAndWritesTheLastTransferTimes()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Null here, with no logged errors, means the whole run completed.
                Assert.Null(run.TransferAll());

                var events = run.Events();
                Assert.Empty(run.Errors());
                Assert.Matches(@"^Transferring started, Company \d+ \(.+\)\.$", events.First().Message);
                Assert.StartsWith("Transferring completed, Company", events.Last().Message);
                // Assert.Equal on the sequence checks both which steps recorded a time and the
                // order in which they appear.
                Assert.Equal(new[] { "businessUnit", "user", "productCategory", "product", "account", "case", "cost", "workhour", "invoice" }, run.LastTransfers());
            }
        }

        [Fact]
        public void TransferAllStopsBeforeAnyStepWhenDalveren3CannotBeReached()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Port 1 on the loopback address refuses the connection, so the failure shows up
                // among the errors rather than as a returned exception.
                Assert.Null(run.TransferAll("http://127.0.0.1:1/"));

                Assert.Contains(run.Errors(), e => e.StartsWith("Could not connect to Dalveren 3."));
                Assert.Empty(run.LastTransfers());
            }
        }

        [Fact]
        public void TransferAllFailsBeforeAnyStepWithAWrongVismaBusinessPassword()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Replacing the stored password in the Visma data file makes only the login fail,
                // while the rest of the data stays as it was.
                File.WriteAllText(run.VismaDataFile, File.ReadAllText(run.VismaDataFile).Replace("sample-password", "another-password"));

                // The code's first call to Visma Business (the company properties) is denied; the service logs what TransferAll throws.
                Assert.Contains("Access denied", run.TransferAll().Message);

                Assert.Empty(run.LastTransfers());
            }
        }
    }
}
