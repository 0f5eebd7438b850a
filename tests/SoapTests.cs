/*
 * Tests cWebRequest's SOAP helpers against a LocalServer that records each incoming request, so
 * each test can check both the parsed result and what was actually sent. Each test starts a server
 * whose handler chooses its reply by URL path, makes calls, then reads server.Requests by index in
 * call order.
 */
using Xunit;
using static EposWebComms.Tests.LocalServer;

namespace EposWebComms.Tests
{
    public class SoapTests
    {
        [Fact]
        public void SoapRequestSendsEnvelopeAndLoadsReplyOrTrimsErrors()
        {
            // Routing: /ok returns valid XML, /empty returns a 200 with no body, and any other
            // path returns a 500 HTML page.
            using (var server = new LocalServer(ctx =>
            {
                switch (ctx.Request.Url.AbsolutePath)
                {
                    case "/ok":
                        Reply(ctx, 200, "text/xml; charset=utf-8", "<r><Total>12.50</Total></r>");
                        break;
                    case "/empty":
                        Reply(ctx, 200, "text/xml", "");
                        break;
                    default:
                        Reply(ctx, 500, "text/html", "<HTML>\r\n<BODY>Server Error</BODY></HTML>");
                        break;
                }
            }))
            {
                var objReq = new cWebRequest.cSoapRequest("", 5, server.Url + "ok", "urn:GetTotal", "5.2");
                // The lines are joined with no separator, as the Body assertion below expects
                // "<Envelope><GetTotal/></Envelope>".
                objReq.AddSoapXMLLine("<Envelope>");
                objReq.AddSoapXMLLine("<GetTotal/>");
                objReq.AddSoapXMLLine("</Envelope>");

                var objRet = objReq.DoSoapRequest();

                Assert.False(objRet.m_bError);
                Assert.Equal("12.50", objRet.m_XMLDoc.DocumentElement["Total"].InnerText);
                SeenRequest objSeen = server.Requests[0];
                Assert.Equal("urn:GetTotal", objSeen.Headers["SOAPAction"]);
                Assert.Equal("text/xml; charset=utf-8", objSeen.Headers["Content-Type"]);
                Assert.Equal("<Envelope><GetTotal/></Envelope>", objSeen.Body);

                // An empty action sends no SOAPAction header at all, which Requests[1] confirms.
                // The 500 HTML reply is reduced to its inner text, "Server Error", with tags and
                // the line break removed.
                var objFailed = new cWebRequest.cSoapRequest("", 5, server.Url + "fail", "", "").DoSoapRequest();
                Assert.True(objFailed.m_bError);
                Assert.Equal("Server Error", objFailed.m_szError);
                Assert.Null(server.Requests[1].Headers["SOAPAction"]);

                // A 200 status alone is not success: an empty body is reported as the "No Data"
                // error.
                var objEmpty = new cWebRequest.cSoapRequest("", 5, server.Url + "empty", "", "").DoSoapRequest();
                Assert.True(objEmpty.m_bError);
                Assert.Equal("No Data", objEmpty.m_szError);
            }
        }

        [Fact]
        public void SoapActionPostsTheFormAndReadsValuesOrRejectsNonXml()
        {
            // Only /xml gets XML. Other paths get plain text under a text/xml content type, so the
            // failure below must come from parsing, not from the header.
            using (var server = new LocalServer(ctx => Reply(ctx, 200, "text/xml", ctx.Request.Url.AbsolutePath == "/xml" ? "<r><Token>old</Token><Token>abc</Token></r>" : "not xml")))
            {
                var objReq = new cWebRequest("", "");

                cWebRequest.cWebRequestResult objRet = objReq.SendSOAPAction(server.Url + "xml", "user=a&pin=1");
                cWebRequest.cWebRequestResult objBad = objReq.SendSOAPAction(server.Url + "text", "user=a");

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                // With two Token elements, the result is the last one's text, "abc". A missing
                // element yields an empty string rather than null.
                Assert.Equal("abc", objReq.GetXMLValue(objRet.m_objXML, "Token"));
                Assert.Equal("", objReq.GetXMLValue(objRet.m_objXML, "Missing"));
                Assert.Equal("user=a&pin=1", server.Requests[0].Body);
                Assert.Equal("application/x-www-form-urlencoded", server.Requests[0].Headers["Content-Type"]);
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objBad.m_eErrorCode);
                // Only the prefix is checked, because the rest of the message comes from the XML
                // parser.
                Assert.StartsWith("(#5) XML Load Error - ", objBad.m_szError);
            }
        }
    }
}
