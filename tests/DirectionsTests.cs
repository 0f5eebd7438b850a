/*
 * Checks GetDirections end to end through an HTTP proxy. A raw TCP listener on a free loopback
 * port is set as http_proxy, answers one request with the XML in REPLY and keeps the request line,
 * so the test can see the absolute URL that was asked for. Once the listener stops, a second call
 * has no proxy to reach and must come back as an error. The proxy variable is process-wide, so it
 * is put back in the finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EposWebComms.Tests
{
    public class DirectionsTests
    {
        /// <summary>
        /// The instructions hold HTML escaped as text, only the second step has a maneuver, and the
        /// leg totals equal the sums of the steps: 450 s and 6609 m.
        /// </summary>
        private const string REPLY = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><DirectionsResponse><status>OK</status><route><leg>"
            + "<step><travel_mode>DRIVING</travel_mode><duration><value>150</value></duration><html_instructions>Head &lt;b&gt;north&lt;/b&gt; on A1</html_instructions><distance><value>1609</value></distance></step>"
            + "<step><travel_mode>DRIVING</travel_mode><duration><value>300</value></duration><html_instructions>Turn &lt;b&gt;left&lt;/b&gt;&lt;div style=\"font-size:0.9em\"&gt;Destination on the right&lt;/div&gt;</html_instructions><distance><value>5000</value></distance><maneuver>turn-left</maneuver></step>"
            + "<duration><value>450</value></duration><distance><value>6609</value></distance></leg></route></DirectionsResponse>";

        [Fact]
        public void DirectionsAreReadThroughTheProxyIntoStepsAndTotals()
        {
            // Port 0 lets the system pick a free port; a raw socket is used so the proxied request
            // line, with its absolute URL, can be read exactly as sent.
            var objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            string szRequestLine = null;
            var objServer = new Thread(() =>
            {
                try
                {
                    AnswerOnce(objListener, out szRequestLine);
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true };
            objServer.Start();

            // Mono's HttpClient reads http_proxy for each new handler.
            string szOldProxy = Environment.GetEnvironmentVariable("http_proxy");
            Environment.SetEnvironmentVariable("http_proxy", "http://" + objListener.LocalEndpoint + "/");
            try
            {
                var objReq = new cWebRequest("", "");

                cWebRequest.cGetDirectionsResult objRes = objReq.GetDirections("Leeds", "York");
                // The listener is stopped only after the one answer is written, so the second call
                // finds nothing listening.
                objServer.Join(10000);
                objListener.Stop();
                cWebRequest.cGetDirectionsResult objFailed = objReq.GetDirections("Leeds", "York");

                Assert.StartsWith("GET http://maps.googleapis.com/maps/api/directions/xml?origin=Leeds&destination=York&", szRequestLine);
                Assert.Equal("OK", objRes.Status);
                Assert.Equal(2, objRes.m_arrDirections.Length);
                // Tags are stripped, and the text inside the div becomes a separate line, as the
                // second step's pair of expected lines shows.
                Assert.Equal(new[] { "Head north on A1" }, objRes.m_arrDirections[0].m_szInstructions);
                Assert.Equal(new[] { "Turn left", "Destination on the right" }, objRes.m_arrDirections[1].m_szInstructions);
                // The expected figures fit metres over about 1609 and seconds over 60, at one
                // decimal place: 1609 m gives 1.0 miles, 150 s gives 2.5 mins, and 6609 m and 450
                // s give the totals of 4.1 and 7.5.
                Assert.Equal(1.0, objRes.m_arrDirections[0].Miles);
                Assert.Equal(2.5, objRes.m_arrDirections[0].Mins);
                // A step with no maneuver element gets an empty string.
                Assert.Equal("", objRes.m_arrDirections[0].m_szManeuver);
                Assert.Equal("turn-left", objRes.m_arrDirections[1].m_szManeuver);
                Assert.Equal(4.1, objRes.TotalMiles);
                Assert.Equal(7.5, objRes.TotalMins);
                Assert.Equal(cWebRequest.cGetDirectionsResult.eNumErrorCodes.eError, objFailed.m_eErrorCode);
                Assert.NotEqual("", objFailed.ErrorMessage);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", szOldProxy);
                objListener.Stop();
            }
        }

        /// <summary>
        /// Takes one proxied request on the listener, keeps its request line and answers REPLY.
        /// </summary>
        private static void AnswerOnce(TcpListener objListener, out string szRequestLine)
        {
            using (TcpClient objClient = objListener.AcceptTcpClient())
            using (NetworkStream objStream = objClient.GetStream())
            {
                var objReader = new StreamReader(objStream, Encoding.ASCII);
                szRequestLine = objReader.ReadLine();
                // Skips the headers up to the blank line that ends them; a GET carries no body to
                // read.
                while (objReader.ReadLine().Length > 0)
                {
                }
                byte[] arrBody = Encoding.UTF8.GetBytes(REPLY);
                byte[] arrHead = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=UTF-8\r\nContent-Length: " + arrBody.Length + "\r\nConnection: close\r\n\r\n");
                objStream.Write(arrHead, 0, arrHead.Length);
                objStream.Write(arrBody, 0, arrBody.Length);
            }
        }
    }
}
