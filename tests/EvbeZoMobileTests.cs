/*
 * Drives the public EvbeZoMobile API end to end. Profile wraps one Init and DoProfile pair, blocks
 * until the Config callback fires, and returns the status that the callback reported.
 */
using System.Collections.Generic;
using System.Threading;
using EvbeZo.Core;
using Xunit;

namespace EvbeZo.Tests
{
    /// <summary>
    /// Runs against the stand-in fingerprint server at localhost that stubs/serve.sh starts.
    /// </summary>
    public class EvbeZoMobileTests
    {
        private static THMStatusCode Profile(bool cancel)
        {
            THMStatusCode reported = THMStatusCode.THM_Internal_Error;
            string reportedSession = null;
            var done = new ManualResetEvent(false);
            var sdk = new EvbeZoMobile();
            Assert.Equal(THMStatusCode.THM_OK, sdk.Init(new Config("demo1", "localhost", callBack: (session, status) =>
            {
                reportedSession = session;
                reported = status;
                done.Set();
            })));
            Assert.Equal(THMStatusCode.THM_OK, sdk.DoProfile("test-1", new List<string> { "a", "b" }));
            // Cancel follows DoProfile immediately, on the same instance.
            if (cancel)
            {
                sdk.Cancel();
            }
            // WaitOne returns false after 30 seconds without a callback, so the test fails instead
            // of hanging. The callback must also name the session id given to DoProfile.
            Assert.True(done.WaitOne(30000));
            Assert.Equal("test-1", reportedSession);
            return reported;
        }

        [Fact]
        public void ProfilingRunReachesTheServerAndReportsOK()
        {
            Assert.Equal(THMStatusCode.THM_OK, Profile(false));
        }

        [Fact]
        public void CancelRightAfterDoProfileReportsCancelled()
        {
            Assert.Equal(THMStatusCode.THM_Cancelled, Profile(true));
        }

        [Fact]
        public void RefusedOrgIdStopsInitAndProfiling()
        {
            var sdk = new EvbeZoMobile();
            // An org id with a space fails Init, and DoProfile on that instance then returns
            // THM_Internal_Error.
            Assert.Equal(THMStatusCode.THM_InvalidOrgID, sdk.Init(new Config("demo 1", "localhost")));
            Assert.Equal(THMStatusCode.THM_Internal_Error, sdk.DoProfile("test-2"));
        }
    }
}
