// A plain stand-in for the directions service that cWebRequest.GetDirections asks, which can't be
// reached from here. It finds no real routes: for an origin and a destination it answers a leg of
// two steps that name them, in the XML shape that GetDirections reads. Point http_proxy at it.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace DirectionsServer
{
    public static class Program
    {
        /// <summary>
        /// Serves on the port given as the only argument until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var objListener = new HttpListener();
            // Mono's HttpListener refuses a proxied request's host unless the prefix is a wildcard.
            objListener.Prefixes.Add("http://*:" + int.Parse(args[0]) + "/");
            objListener.Start();
            Console.WriteLine("Directions stand-in on port " + args[0]);

            while (true)
            {
                HttpListenerContext ctx = objListener.GetContext();
                XElement objReply = Directions(ctx.Request.QueryString["origin"], ctx.Request.QueryString["destination"]);
                byte[] arrBody = Encoding.UTF8.GetBytes(new XDocument(objReply).ToString());
                ctx.Response.ContentType = "application/xml; charset=UTF-8";
                ctx.Response.ContentLength64 = arrBody.Length;
                ctx.Response.OutputStream.Write(arrBody, 0, arrBody.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// NOT_FOUND with no route when either end is empty, else one leg whose totals are the sums
        /// of its steps.
        /// </summary>
        private static XElement Directions(string szOrigin, string szDestination)
        {
            if (string.IsNullOrEmpty(szOrigin) || string.IsNullOrEmpty(szDestination))
            {
                return new XElement("DirectionsResponse", new XElement("status", "NOT_FOUND"));
            }

            XElement[] arrSteps =
            {
                Step("Head <b>north</b> from " + szOrigin, 240, 3219, "straight"),
                Step("Turn <b>left</b><div style=\"font-size:0.9em\">" + szDestination + " will be on the right</div>", 150, 805, "turn-left")
            };

            return new XElement("DirectionsResponse",
                new XElement("status", "OK"),
                new XElement("route",
                    new XElement("leg", arrSteps,
                        Measure("duration", arrSteps.Sum(objStep => (int)objStep.Element("duration").Element("value"))),
                        Measure("distance", arrSteps.Sum(objStep => (int)objStep.Element("distance").Element("value"))))));
        }

        private static XElement Step(string szInstructions, int iSeconds, int iMeters, string szManeuver)
        {
            return new XElement("step",
                new XElement("travel_mode", "DRIVING"),
                Measure("duration", iSeconds),
                new XElement("html_instructions", szInstructions),
                Measure("distance", iMeters),
                new XElement("maneuver", szManeuver));
        }

        private static XElement Measure(string szName, int iValue)
        {
            return new XElement(szName, new XElement("value", iValue));
        }
    }
}
