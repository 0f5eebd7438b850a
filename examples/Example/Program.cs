// One short example of EposWebComms. Given a URL it prints what DoGETRequest returns; given an
// origin and a destination, the route that GetDirections returns.
using System;
using EposWebComms;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument is the folder that saved failed requests go under, as FailedHttp;
            // the second ends the User-Agent header, as RequestTests checks with "5.2".
            var objRequest = new cWebRequest(AppDomain.CurrentDomain.BaseDirectory, "1.0");

            // A single argument is taken as a URL and fetched with GET, with no extra headers.
            if (args.Length == 1)
            {
                cWebRequest.cWebRequestResult objRet = objRequest.DoGETRequest(args[0], null, "", "");
                Console.WriteLine("Status:  " + (int)objRet.m_iStatusCode + " " + objRet.m_iStatusCode);
                Console.WriteLine("Seconds: " + objRet.m_dSeconds);
                Console.WriteLine(objRet.m_eErrorCode == cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError ? objRet.m_szData : "Error: " + objRet.m_szError);
                // The exit code is the numeric value of the result's error code.
                return (int)objRet.m_eErrorCode;
            }

            if (args.Length == 2)
            {
                // Both places are escaped because they go into the request's query string, as in
                // origin=Leeds.
                cWebRequest.cGetDirectionsResult objRes = objRequest.GetDirections(Uri.EscapeDataString(args[0]), Uri.EscapeDataString(args[1]));
                if (objRes.m_eErrorCode == cWebRequest.cGetDirectionsResult.eNumErrorCodes.eError)
                {
                    Console.WriteLine("Error: " + objRes.ErrorMessage);
                    return 1;
                }

                Console.WriteLine("Status: " + objRes.Status);
                // A result with no steps array prints only the status and totals instead of
                // throwing.
                foreach (cWebRequest.cGetDirectionsResult.cDirectionResult objStep in objRes.m_arrDirections ?? new cWebRequest.cGetDirectionsResult.cDirectionResult[0])
                {
                    foreach (string szLine in objStep.m_szInstructions)
                    {
                        Console.WriteLine("  " + szLine);
                    }
                    Console.WriteLine("    " + objStep.Miles + " miles, " + objStep.Mins + " mins");
                }
                Console.WriteLine("Total: " + objRes.TotalMiles + " miles, " + objRes.TotalMins + " mins");
                return 0;
            }

            // Any other argument count prints usage and exits with 2.
            Console.WriteLine("usage: mono Example.exe URL | mono Example.exe ORIGIN DESTINATION");
            return 2;
        }
    }
}
