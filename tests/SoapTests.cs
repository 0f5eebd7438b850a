using Xunit;
using static EposWebComms.Tests.LocalServer;

namespace EposWebComms.Tests
{
    public class SoapTests
    {
        [Fact]
        public void SoapRequestSendsEnvelopeAndLoadsReplyOrTrimsErrors()
        {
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

                var objFailed = new cWebRequest.cSoapRequest("", 5, server.Url + "fail", "", "").DoSoapRequest();
                Assert.True(objFailed.m_bError);
                Assert.Equal("Server Error", objFailed.m_szError);
                Assert.Null(server.Requests[1].Headers["SOAPAction"]);

                var objEmpty = new cWebRequest.cSoapRequest("", 5, server.Url + "empty", "", "").DoSoapRequest();
                Assert.True(objEmpty.m_bError);
                Assert.Equal("No Data", objEmpty.m_szError);
            }
        }
    }
}
