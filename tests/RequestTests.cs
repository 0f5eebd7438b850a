/*
 * Checks single cWebRequest calls against a LocalServer: the headers sent, how success and error
 * bodies are decoded, the body methods, redirects, copied response headers, the 415 flag, image
 * downloads and the progress bar. It also checks cHttpsCerts and the byte helpers. The assembly
 * attribute turns off parallel runs for every test class. As a result, tests that set process-wide
 * state, such as the certificate callback or http_proxy, run one at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Windows.Forms;
using Xunit;
using static EposWebComms.Tests.LocalServer;
using Result = EposWebComms.cWebRequest.cWebRequestResult;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EposWebComms.Tests
{
    public class RequestTests
    {
        [Fact]
        public void GetSendsCallerAndIdentityHeadersAndDecodesUtf8()
        {
            // Only /json replies without a charset, yet both replies are expected to decode é as
            // UTF-8.
            using (var server = new LocalServer(ctx => Reply(ctx, 200, ctx.Request.Url.AbsolutePath == "/json" ? "application/json" : "text/plain; charset=utf-8", "caf\u00e9")))
            {
                // The expected headers show CompanyCode, Location and Terminal joined with colons
                // into X-Pos-Details, and the second constructor argument at the end of
                // User-Agent.
                var objReq = new cWebRequest("", "5.2") { CompanyCode = "ABC", Location = "Shop1", Terminal = 3 };
                var objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Test", "one");

                Result objRet = objReq.DoGETRequest(server.Url + "get", objHeaders, "", "text/plain");

                Assert.Equal(Result.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.OK, objRet.m_iStatusCode);
                Assert.Equal("caf\u00e9", objRet.m_szData);
                Assert.InRange(objRet.m_dSeconds, 0, 10);
                SeenRequest objSeen = server.Requests[0];
                Assert.Equal("GET", objSeen.Method);
                Assert.Equal("one", objSeen.Headers["X-Test"]);
                Assert.Equal("text/plain", objSeen.Headers["Accept"]);
                Assert.Equal("no-cache", objSeen.Headers["Pragma"]);
                Assert.Equal("PosLink 5.2", objSeen.Headers["User-Agent"]);
                Assert.Equal("ABC:Shop1:3", objSeen.Headers["X-Pos-Details"]);
                Assert.Equal("caf\u00e9", objReq.DoGETRequest(server.Url + "json", null, "", "").m_szData);
            }
        }

        [Fact]
        public void GetGivesErrorBodyAsAsciiAndFailsOnUnreachableServer()
        {
            string szUrl;
            // Reply encodes bodies as UTF-8 whatever charset it declares, so é is two bytes; the
            // expected "caf?? gone" shows an error body read as ASCII, with a '?' for each of
            // those bytes.
            using (var server = new LocalServer(ctx => Reply(ctx, 404, "text/html; charset=iso-8859-1", "caf\u00e9 gone")))
            {
                szUrl = server.Url;
                Result objRet = new cWebRequest("", "").DoGETRequest(szUrl + "missing", null, "", "");

                Assert.Equal(Result.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.NotFound, objRet.m_iStatusCode);
                Assert.Equal("caf?? gone", objRet.m_szError);
            }

            // The server is disposed by now, so this call cannot connect and has only an error
            // message to check.
            Result objDown = new cWebRequest("", "").DoGETRequest(szUrl, null, "", "");
            Assert.Equal(Result.eNumErrorCodes.eError, objDown.m_eErrorCode);
            Assert.NotEqual("", objDown.m_szError);
        }

        [Theory]
        [InlineData("POST")]
        [InlineData("PUT")]
        [InlineData("PATCH")]
        public void BodyRequestSendsBodyAndContentTypeAndRecordsInputs(string szMethod)
        {
            using (var server = new LocalServer(ctx => Reply(ctx, 201, "application/json", "{\"ok\":1}")))
            {
                var objReq = new cWebRequest("", "");
                var objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Test", "two");
                string szUrl = server.Url + "items";
                string szBody = "{\"name\":\"caf\u00e9\"}";
                string szType = "application/json; charset=utf-8";

                // All three methods take the same arguments: URL, headers, body, content type and
                // Accept.
                Result objRet = szMethod == "POST" ? objReq.DoPostRequest(szUrl, objHeaders, szBody, szType, "application/json")
                    : szMethod == "PUT" ? objReq.DoPUTRequest(szUrl, objHeaders, szBody, szType, "application/json")
                    : objReq.DoPATCHRequest(szUrl, objHeaders, szBody, szType, "application/json");

                Assert.Equal(Result.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.Created, objRet.m_iStatusCode);
                Assert.Equal("{\"ok\":1}", objRet.m_szData);
                SeenRequest objSeen = server.Requests[0];
                Assert.Equal(szMethod, objSeen.Method);
                Assert.Equal(szBody, objSeen.Body);
                Assert.Equal("application/json; charset=utf-8", objSeen.Headers["Content-Type"]);
                Assert.Equal("two", objSeen.Headers["X-Test"]);
                // The result keeps every input it was called with, and Assert.Same shows the
                // header object is kept by reference.
                Assert.Equal(szMethod, objRet.m_szMethodUsed);
                Assert.Equal(szUrl, objRet.m_szURLUsed);
                Assert.Equal(szBody, objRet.m_szDataToPostUsed);
                Assert.Equal(szType, objRet.m_szContentTypeUsed);
                Assert.Equal("application/json", objRet.m_szAccecptUsed);
                Assert.Same(objHeaders, objRet.m_objHeaders);
            }
        }

        [Fact]
        public void DeleteReturnsRedirectWithoutFollowingIt()
        {
            using (var server = new LocalServer(ctx =>
            {
                if (ctx.Request.HttpMethod == "DELETE")
                {
                    ctx.Response.RedirectLocation = "/elsewhere";
                    Reply(ctx, 302, "text/plain", "moved");
                }
                else
                {
                    Reply(ctx, 200, "text/plain", "followed");
                }
            }))
            {
                // With DisableRedirect, the 302 to the DELETE comes back as the result: an error
                // carrying the body, with only one request reaching the server.
                var objReq = new cWebRequest("", "") { DisableRedirect = true };

                Result objRet = objReq.DoDELETERequest(server.Url + "items/7", null, "", "");

                Assert.Equal(HttpStatusCode.Found, objRet.m_iStatusCode);
                Assert.Equal(Result.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.Equal("moved", objRet.m_szError);
                Assert.Single(server.Requests);
                Assert.Equal("DELETE", server.Requests[0].Method);
                Assert.Equal("/items/7", server.Requests[0].Path);
            }
        }
        /// <summary>
        /// Even with DisableRedirect a GET is expected to follow a 302 itself, resolving both an
        /// absolute Location and a relative one.
        /// </summary>
        [Fact]
        public void GetFollowsAbsoluteAndRelativeRedirectByHand()
        {
            using (var server = new LocalServer(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/loop")
                {
                    ctx.Response.RedirectLocation = "/loop";
                    Reply(ctx, 302, "text/plain", "again");
                }
                else if (ctx.Request.Url.AbsolutePath == "/start")
                {
                    string szQuery = ctx.Request.Url.Query;
                    // ?abs redirects to a full URL on the same port; any other query gets a
                    // relative one.
                    ctx.Response.RedirectLocation = szQuery == "?abs" ? "http://127.0.0.1:" + ctx.Request.Url.Port + "/echo?from=abs" : "/echo?from=redir";
                    Reply(ctx, 302, "text/plain", "moved");
                }
                else
                {
                    Reply(ctx, 200, "text/plain", ctx.Request.Url.PathAndQuery);
                }
            }))
            {
                var objReq = new cWebRequest("", "") { DisableRedirect = true };

                Result objAbs = objReq.DoGETRequest(server.Url + "start?abs", null, "", "");
                Result objRel = objReq.DoGETRequest(server.Url + "start?rel", null, "", "");

                Assert.Equal(HttpStatusCode.OK, objAbs.m_iStatusCode);
                Assert.Equal("/echo?from=abs", objAbs.m_szData);
                Assert.Equal(HttpStatusCode.OK, objRel.m_iStatusCode);
                Assert.Equal("/echo?from=redir", objRel.m_szData);
                // /loop redirects to itself, so the call must stop following at some point and
                // return the last 302, with its body as the error.
                Result objLoop = objReq.DoGETRequest(server.Url + "loop", null, "", "");
                Assert.Equal(HttpStatusCode.Found, objLoop.m_iStatusCode);
                Assert.Equal("again", objLoop.m_szError);
            }
        }

        [Fact]
        public void ResponseHeadersAreCopiedWithTheCharset()
        {
            using (var server = new LocalServer(ctx =>
            {
                ctx.Response.AddHeader("X-After", "last");
                Reply(ctx, 200, "text/html; charset=ISO-8859-1", "<p>hi</p>");
            }))
            {
                Result objRet = new cWebRequest("", "").DoGETRequest(server.Url, null, "", "");

                // m_szResponseContent holds only the charset value, and Content-Length is "9"
                // because "<p>hi</p>" is 9 bytes.
                Assert.Equal("ISO-8859-1", objRet.m_szResponseContent);
                Assert.Equal("text/html; charset=ISO-8859-1", objRet.m_objResponseHeaders.GetHeader("Content-Type").HeaderValue);
                Assert.Equal("last", objRet.m_objResponseHeaders.GetHeader("X-After").HeaderValue);
                Assert.Equal("9", objRet.m_objResponseHeaders.GetHeader("Content-Length").HeaderValue);
            }
        }

        [Fact]
        public void UnsupportedMediaTypeSetsItsFlag()
        {
            // A 415 with no content type and no body gives the status description as the error and
            // sets the unsupported-type flag, but not TLSorSSLError.
            using (var server = new LocalServer(ctx => Reply(ctx, 415, null, new byte[0])))
            {
                Result objRet = new cWebRequest("", "").DoPostRequest(server.Url, null, "<a/>", "text/xml", "");

                Assert.Equal(Result.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.Equal("Unsupported Media Type", objRet.m_szError);
                Assert.True(objRet.m_bUnsupportedContentType);
                Assert.False(objRet.TLSorSSLError);
            }
        }

        [Fact]
        public void CertificateHandlingAcceptsAnUntrustedChainButNotAWrongName()
        {
            // HandleCert replaces a process-wide callback, so the old one is kept and put back in
            // finally.
            var objOld = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                cHttpsCerts.HandleCert();
                var objCheck = ServicePointManager.ServerCertificateValidationCallback;

                Assert.True(objCheck(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(objCheck(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
                // The callback compares the whole flag value, so a chain error combined with a
                // name mismatch is refused, just like a mismatch alone.
                Assert.False(objCheck(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = objOld;
            }
        }

        [Fact]
        public void ImageIsDecodedOrReportsNoDataAndHttpErrors()
        {
            // A 3 by 2 PNG is built in memory for the server to return.
            var objStream = new MemoryStream();
            using (var objBitmap = new Bitmap(3, 2))
            {
                objBitmap.Save(objStream, ImageFormat.Png);
            }
            using (var server = new LocalServer(ctx =>
            {
                switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/logo.png":
                        Reply(ctx, 200, "image/png", objStream.ToArray());
                        break;
                    case "/empty.png":
                        Reply(ctx, 200, "image/png", new byte[0]);
                        break;
                    default:
                        Reply(ctx, 404, "text/plain", "no image");
                        break;
                }
            }))
            {
                var objReq = new cWebRequest("", "");

                cWebRequest.cGetImageResult objImage = objReq.GetImage(server.Url + "logo.png");
                // An empty 200 body must give "No Data", and a 404 its body text as the error.
                cWebRequest.cGetImageResult objEmpty = objReq.GetImage(server.Url + "empty.png");
                cWebRequest.cGetImageResult objMissing = objReq.GetImage(server.Url + "gone.png");

                Assert.False(objImage.m_bError);
                Assert.Equal(new Size(3, 2), objImage.m_objImage.Size);
                Assert.True(objEmpty.m_bError);
                Assert.Equal("No Data", objEmpty.m_szError);
                Assert.True(objMissing.m_bError);
                Assert.Equal("no image", objMissing.m_szError);
            }
        }

        [Fact]
        public void ProgressBarEndsAtOneHundred()
        {
            using (var server = new LocalServer(ctx => Reply(ctx, 200, "text/plain", new string('x', 20000))))
            {
                // A new ProgressBar runs from 0 to 100, so a Value of 100 means the
                // 20000-character download was reported as complete.
                var objBar = new ProgressBar();
                var objReq = new cWebRequest("", "") { ProgressBar = objBar };

                Result objRet = objReq.DoGETRequest(server.Url, null, "", "");

                Assert.Equal(20000, objRet.m_szData.Length);
                Assert.Equal(100, objBar.Value);
            }
        }

        [Fact]
        public void ByteHelpersDecodeAsciiAndUtf8()
        {
            var objReq = new cWebRequest("", "");
            byte[] arrBytes = { 0x63, 0x61, 0x66, 0xC3, 0xA9 };

            // The test expects ASCII decoding to give a '?' for each byte above 0x7F and UTF-8 to
            // give é; both helpers return "" for null.
            Assert.Equal("caf??", objReq.ConvertByteArrayToString(arrBytes));
            Assert.Equal("caf\u00e9", objReq.ConvertByteArrayToString_UTF8(arrBytes));
            Assert.Equal("", objReq.ConvertByteArrayToString(null));
            Assert.Equal("", objReq.ConvertByteArrayToString_UTF8(null));
        }
    }
}
