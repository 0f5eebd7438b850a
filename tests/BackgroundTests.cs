/*
 * Checks the background side of cWebRequest against a LocalServer. It covers keyed requests queued
 * with AddThreadRequest and run by DoThreadWork or started at once, clearing them, a per-request
 * timeout, and AbortRequests ending a call that is blocked on the server. Both tests use a server
 * whose /slow path signals an event and then waits 4 seconds before replying. A call that ends
 * well inside that time was therefore ended by the client, and the event lets the test act only
 * once the request has really arrived.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using static EposWebComms.Tests.LocalServer;
using Result = EposWebComms.cWebRequest.cWebRequestResult;

namespace EposWebComms.Tests
{
    public class BackgroundTests
    {
        /// <summary>
        /// Every other path answers with its method and path, such as "GET /a", which is how each
        /// result is matched to its key.
        /// </summary>
        private static LocalServer EchoOrSlowServer(ManualResetEvent objSlowArrived)
        {
            return new LocalServer(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/slow")
                {
                    objSlowArrived.Set();
                    Thread.Sleep(4000);
                }
                Reply(ctx, 200, "text/plain", ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
            });
        }

        [Fact]
        public void ThreadRequestsArriveUnderTheirKeysAndClearingAbortsThem()
        {
            var objSlowArrived = new ManualResetEvent(false);
            using (LocalServer server = EchoOrSlowServer(objSlowArrived))
            {
                var objReq = new cWebRequest("", "");
                objReq.AddThreadRequest(server.Url + "a", null, "", "", "get");
                // A body makes this a POST, and false leaves it queued for DoThreadWork; true, as
                // for "instant", starts its thread at once.
                objReq.AddThreadRequest(server.Url + "b", null, "text/plain", "", "post", "queued", false);
                objReq.AddThreadRequest(server.Url + "c", null, "text/plain", "", "instant", "now", true);
                Assert.True(objReq.GetThreadResult("instant").ThreadStarted);
                Assert.False(objReq.GetThreadResult("get").ThreadStarted);

                objReq.DoThreadWork(10, 5, "", "");

                Assert.Equal("GET /a", objReq.GetWebRequestThreadResult("get").m_szData);
                Assert.Equal("POST /b", objReq.GetWebRequestThreadResult("post").m_szData);
                Assert.Equal("POST /c", objReq.GetWebRequestThreadResult("instant").m_szData);
                Assert.True(server.Requests.Exists(objSeen => objSeen.Body == "queued"));
                // An unknown key gives null from both getters instead of throwing.
                Assert.Null(objReq.GetThreadResult("unknown"));
                Assert.Null(objReq.GetWebRequestThreadResult("unknown"));

                objReq.AddThreadRequest(server.Url + "slow", null, "text/plain", "", "slow", "wait", true);
                cWebRequest.cMultiWebRequest objSlow = objReq.GetThreadResult("slow");
                Assert.True(objSlowArrived.WaitOne(5000));
                var objWatch = Stopwatch.StartNew();

                // Clearing must both drop every key and abort the slow request in flight; the loop
                // below waits up to 10 s, then requires it to have ended within 3 s with an error.
                objReq.ClearThradRequests();

                Assert.Null(objReq.GetThreadResult("get"));
                Assert.Null(objReq.GetThreadResult("slow"));
                while (!objSlow.m_bComplete && objWatch.Elapsed.TotalSeconds < 10)
                {
                    Thread.Sleep(20);
                }
                Assert.InRange(objWatch.Elapsed.TotalSeconds, 0, 3);
                Assert.Equal(Result.eNumErrorCodes.eError, objSlow.m_objResult.m_eErrorCode);
            }
        }

        [Fact]
        public void SlowReplyTimesOutAndAbortEndsACallInFlight()
        {
            var objSlowArrived = new ManualResetEvent(false);
            using (LocalServer server = EchoOrSlowServer(objSlowArrived))
            {
                var objWatch = Stopwatch.StartNew();
                // With both timeouts at 1 s the request should fail after about 1 s, hence the 0.9
                // to 3 s range, and be flagged as a timeout.
                var objTimed = new cWebRequest("", "") { MinTimeout = 1, TimeOutSeconds = 1 };

                Result objTimedOut = objTimed.DoGETRequest(server.Url + "slow", null, "", "");

                Assert.Equal(Result.eNumErrorCodes.eError, objTimedOut.m_eErrorCode);
                Assert.InRange(objWatch.Elapsed.TotalSeconds, 0.9, 3);
                Assert.True(objTimedOut.m_bTimeOut);

                // The timed-out call already set the event, so it is reset to wait for the next
                // /slow arrival.
                objSlowArrived.Reset();
                var objReq = new cWebRequest("", "");
                Result objAborted = null;
                var objCall = new Thread(() => objAborted = objReq.DoGETRequest(server.Url + "slow", null, "", ""));
                objCall.Start();
                Assert.True(objSlowArrived.WaitOne(5000));
                objWatch.Restart();

                objReq.AbortRequests();

                Assert.True(objCall.Join(3000));
                Assert.InRange(objWatch.Elapsed.TotalSeconds, 0, 3);
                Assert.Equal(Result.eNumErrorCodes.eError, objAborted.m_eErrorCode);
                // An aborted call fails without the timeout flag, which is how a caller tells the
                // two apart.
                Assert.False(objAborted.m_bTimeOut);
            }
        }
    }
}
