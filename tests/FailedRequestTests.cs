/*
 * Walks one failed POST through SaveFailedRequest and ResendFailedRequest. Each test gets its own
 * temporary app folder, created in the constructor and deleted with its contents in Dispose. The
 * server's status lives in a variable that the handler reads on each request, so the test can make
 * resends fail and later succeed.
 */
using System;
using System.IO;
using Xunit;
using static EposWebComms.Tests.LocalServer;
using Result = EposWebComms.cWebRequest.cWebRequestResult;

namespace EposWebComms.Tests
{
    public class FailedRequestTests : IDisposable
    {
        /// <summary>
        /// The trailing slash is needed because the folder is joined to "FailedHttp" by plain
        /// concatenation.
        /// </summary>
        private readonly string m_szApp = Path.Combine(Path.GetTempPath(), "epos-" + Guid.NewGuid().ToString("N")) + "/";

        public FailedRequestTests()
        {
            Directory.CreateDirectory(m_szApp);
        }

        public void Dispose()
        {
            Directory.Delete(m_szApp, true);
        }

        [Fact]
        public void FailedPostIsSavedCountedSetAsideOrDeletedOnceSent()
        {
            int iStatus = 503;
            using (var server = new LocalServer(ctx => Reply(ctx, iStatus, "text/plain", "busy")))
            {
                var objReq = new cWebRequest(m_szApp, "");
                var objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Order", "42");
                Result objFailed = objReq.DoPostRequest(server.Url + "orders", objHeaders, "{\"order\":42}", "application/json", "application/json");
                Assert.Equal(Result.eNumErrorCodes.eError, objFailed.m_eErrorCode);

                objReq.SaveFailedRequest(objFailed, "", 0);
                string szFile = Assert.Single(Directory.GetFiles(m_szApp + "FailedHttp"));

                Result objStillFailing = objReq.ResendFailedRequest(szFile);

                Assert.Equal(Result.eNumErrorCodes.eError, objStillFailing.m_eErrorCode);
                SeenRequest objSeen = server.Requests[1];
                Assert.Equal("POST", objSeen.Method);
                Assert.Equal("/orders", objSeen.Path);
                Assert.Equal("{\"order\":42}", objSeen.Body);
                Assert.Equal("42", objSeen.Headers["X-Order"]);
                Assert.Equal("application/json", objSeen.Headers["Content-Type"]);
                // After one failed resend, the third line of the saved file holds TRYS, a U+0003
                // separator and a count of 1.
                Assert.Equal("TRYS\u00031", File.ReadAllLines(szFile)[2]);

                // Saving again over the same file with 120 makes the next failed resend move it
                // into FailedHttp/CantSend.
                objReq.SaveFailedRequest(objFailed, szFile, 120);
                objReq.ResendFailedRequest(szFile);

                Assert.False(File.Exists(szFile));
                Assert.True(File.Exists(Path.Combine(m_szApp, "FailedHttp", "CantSend", Path.GetFileName(szFile))));

                iStatus = 200;
                objReq.SaveFailedRequest(objFailed, "", 3);
                szFile = Assert.Single(Directory.GetFiles(m_szApp + "FailedHttp"));

                Result objSent = objReq.ResendFailedRequest(szFile);

                Assert.Equal(Result.eNumErrorCodes.eNoError, objSent.m_eErrorCode);
                Assert.Empty(Directory.GetFiles(m_szApp + "FailedHttp"));
                // Four requests: the first POST and each of the three resends.
                Assert.Equal(4, server.Requests.Count);
            }
        }
    }
}
