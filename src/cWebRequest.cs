/*
 * Wraps HttpClient in blocking calls for GET, POST, PUT, PATCH, DELETE and SOAP, and builds on
 * them for directions lookups, directory listings, file downloads, image fetches, keyed background
 * requests and replay of failed posts kept on disk. Every call follows the same order:
 * InitWebRequest builds a fresh handler and client into the instance fields, a new
 * CancellationTokenSource is made, the task is started and waited on, HandleResponseStream reads
 * the body, SetErrorVars sorts the error text into flags, and CloseWebRequest disposes all three
 * fields. The client, handler and token fields hold only the call in progress, and AbortRequests
 * acts on whatever they hold at that moment. Background requests each get their own cWebRequest on
 * their own thread, and every outcome is reported through a cWebRequestResult.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Collections;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Net.Http;
using System.Threading;
using System.Text;
using System.Drawing;
using System.Linq;

namespace EposWebComms
{
    /// <summary>
    /// The settings TimeOutSeconds, UserAgent, CompanyCode, Location, Terminal and DisableRedirect
    /// are read only when a client is built, so a change applies from the next call. Between calls
    /// no client exists.
    /// </summary>
    public class cWebRequest
    {
        /// <summary>
        /// Signature UpdateProgressBar uses to call itself again on the control's own thread
        /// through Invoke.
        /// </summary>
        private delegate void DelegateUpdateProgressBar(ProgressBar objControl, int iVal);

        /// <summary>
        /// Optional bar. When it is null, progress updates do nothing. HandleResponseStream resets
        /// it to 0 and then moves it by percent of Content-Length.
        /// </summary>
        private ProgressBar _ProgressBar;

        /// <summary>
        /// Maps each caller key to its cMultiWebRequest. It stays null until AddThreadRequest or
        /// ClearThradRequests creates it, and the lookup methods return null while it is null.
        /// </summary>
        private Hashtable m_arrThreadRequests = null;

        /// <summary>
        /// Raw stored value. The TimeOutSeconds getter raises it to MinTimeout, but the
        /// instant-start overload of AddThreadRequest passes this raw value on to the background
        /// request.
        /// </summary>
        private int m_iTimeoutSeconds = 0;
        /// <summary>
        /// While null, UserAgent derives a value from the version string. Setting it to an empty
        /// string sends no user agent at all.
        /// </summary>
        private string m_szUserAgent = null;
        /// <summary>
        /// Location, CompanyCode and Terminal are joined by SetTimeOut into a single X-Pos-Details
        /// header on every client.
        /// </summary>
        private string m_szLocation = null;
        private string m_szCompanyCode = null;
        private int m_iTerminal = 0;
        /// <summary>
        /// When true, the handler does not follow redirects. A 302 then reaches
        /// HandleResponseStream, which saves its Location, and DoGETRequest follows it itself.
        /// </summary>
        private Boolean m_bDisableRedirect = false;
        // 302s DoGETRequest is following now. At 50, as HttpClientHandler's own limit, the last
        // 302 is returned, so a redirect loop ends.
        private int m_iRedirectsFollowed = 0;

        /// <summary>
        /// Prefix for the FailedHttp folders. It is joined to "FailedHttp" with no separator added,
        /// so it needs its own trailing backslash.
        /// </summary>
        private string m_szAppPath = String.Empty;
        /// <summary>
        /// Feeds the derived user agent and is handed on to each background request's own
        /// cWebRequest.
        /// </summary>
        private string m_szVersionString = String.Empty;

        /// <summary>
        /// Client for the call in progress. InitWebRequest sets it, CloseWebRequest disposes it and
        /// sets it back to null.
        /// </summary>
        private HttpClient m_objWebRequest = null;

        /// <summary>
        /// Handler behind m_objWebRequest. It is disposed separately in CloseWebRequest because the
        /// client is built over it.
        /// </summary>
        private HttpClientHandler m_objClientHandler = null;
        /// <summary>
        /// New for each call. AbortRequests cancels it, and SetErrorVars reads
        /// IsCancellationRequested to tell an abort apart from a time-out. That only works because
        /// SetErrorVars runs before CloseWebRequest clears this field.
        /// </summary>
        private CancellationTokenSource m_objCancelToken = null;


        /// <summary>
        /// Floor in seconds for TimeOutSeconds. With the default of 10, a stored 0 still yields a
        /// 10-second client timeout. Only if this is set to 0 as well does SetTimeOut leave
        /// HttpClient's own timeout in place.
        /// </summary>
        private int m_iMinTimeOut = 10;

        /// <summary>
        /// Only stores the two strings. No client or folder is created until a request method runs.
        /// </summary>
        public cWebRequest(String szAppPath, String szVersionString)
        {
            m_szAppPath = szAppPath;
            m_szVersionString = szVersionString;
        }

        public Boolean DisableRedirect
        {
            get
            {
                return m_bDisableRedirect;
            }

            set
            {
                m_bDisableRedirect = value;
            }
        }

        public ProgressBar ProgressBar
        {
            get
            {
                return _ProgressBar;
            }

            set
            {
                _ProgressBar = value;
            }
        }

        /// <summary>
        /// Takes the variable by ref so that the caller's reference ends up null. Exceptions from
        /// Close or Dispose are swallowed, and a null stream is left alone.
        /// </summary>
        private static void CloseMemoryStream(ref MemoryStream ms)
        {
            if (ms != null)
            {
                try
                {
                    ms.Close();
                }
                catch (Exception)
                {
                }

                try
                {
                    ms.Dispose();
                }
                catch (Exception)
                {
                }
                ms = null;
            }
        }

        /// <summary>
        /// Asks the directions XML service for a route and flattens the reply into
        /// cGetDirectionsResult. szStart and szEnd are appended to the query unescaped, so any URL
        /// encoding must be done by the caller.
        /// </summary>
        public cGetDirectionsResult GetDirections(String szStart, String szEnd)
        {

            cGetDirectionsResult objRes = new cGetDirectionsResult();

            String szURL = "http://maps.googleapis.com/maps/api/directions/xml?";
            szURL += "origin=" + szStart;
            szURL += "&destination=" + szEnd;
            szURL += "&sensor=false";
            szURL += "&units=imperial";

            // Only a failed GET, including an HTTP error status, sets eError here. A reply that is
            // not valid XML returns a result still marked eNoError, with an empty Status and no
            // directions.
            cWebRequestResult objRet = DoGETRequest(szURL, null, String.Empty, String.Empty);
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                XmlDocument objDoc = new XmlDocument();

                Boolean bLoadedDoc = false;

                MemoryStream ms = new MemoryStream(objRet.m_arrBytes);

                try
                {
                    objDoc.Load(ms);
                    bLoadedDoc = true;
                }
                catch (Exception)
                {
                    bLoadedDoc = false;
                }

                CloseMemoryStream(ref ms);

                if (bLoadedDoc)
                {
                    // Walks four levels. Level one holds the document's children, level two holds
                    // the root's children (where status sits), level three holds route-like
                    // children, and level four holds their children. With root > route > leg >
                    // step, the leg's own step, duration and distance elements are the ones
                    // matched below.
                    foreach (XmlNode objParentNode in objDoc.ChildNodes)
                    {
                        foreach (XmlNode objChildNode in objParentNode.ChildNodes)
                        {
                            switch (objChildNode.Name.ToLower())
                            {
                                case "status":
                                    {
                                        // A status element has no value child, so GetNodeVal falls
                                        // back to the element's own first child. For
                                        // <status>OK</status> the first child is the text node and
                                        // "OK" is returned.
                                        objRes.Status = GetNodeVal(objChildNode, "value");
                                        break;
                                    }
                            }

                            foreach (XmlNode objChildNode2 in objChildNode.ChildNodes)
                            {
                                foreach (XmlNode objChildNode3 in objChildNode2.ChildNodes)
                                {
                                    switch (objChildNode3.Name.ToLower())
                                    {
                                        case "step":
                                            {
                                                cGetDirectionsResult.cDirectionResult objResult = new cGetDirectionsResult.cDirectionResult();
                                                objResult.m_szTravelMode = GetNodeVal(objChildNode3, "travel_mode");
                                                objResult.m_dDurationSeconds = Conversions.ToDouble(GetNodeVal(objChildNode3, "duration"));
                                                objResult.m_szHTMLInstructions = GetNodeVal(objChildNode3, "html_instructions");
                                                objResult.m_dMeters = Conversions.ToDouble(GetNodeVal(objChildNode3, "distance"));
                                                // GetNodeVal falls back to the step's own first child, so a step
                                                // without a maneuver (such as the first) reads as empty.
                                                objResult.m_szManeuver = objChildNode3["maneuver"] != null ? GetNodeVal(objChildNode3, "maneuver") : String.Empty;

                                                // AddDirection strips the HTML markup and splits the
                                                // instruction into parts before storing the step.
                                                objRes.AddDirection(objResult);
                                                break;
                                            }
                                        case "duration":
                                            {
                                                // These are the leg's own totals, as opposed to a
                                                // step's. With several legs, each one overwrites the
                                                // last, so the final leg's figures are kept.
                                                objRes.m_dTotalSeconds = Conversions.ToDouble(GetNodeVal(objChildNode3, "value"));
                                                break;
                                            }
                                        case "distance":
                                            {
                                                objRes.m_dTotalMeters = Conversions.ToDouble(GetNodeVal(objChildNode3, "value"));
                                                break;
                                            }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Copies only the error text; the flags SetErrorVars set on objRet are not carried
                // over.
                objRes.m_eErrorCode = cGetDirectionsResult.eNumErrorCodes.eError;
                objRes.ErrorMessage = objRet.m_szError;
            }
            return objRes;
        }

        /// <summary>
        /// Aborts every queued background request and then empties the map. An exception while
        /// looping skips the remaining aborts, but Clear still runs. Afterwards the map is never
        /// null.
        /// </summary>
        public void ClearThradRequests()
        {
            if (m_arrThreadRequests != null)
            {
                try
                {
                    if (m_arrThreadRequests.Count > 0)
                    {
                        foreach (DictionaryEntry objEntList in m_arrThreadRequests)
                        {
                            cMultiWebRequest objRequest = (cMultiWebRequest)objEntList.Value;
                            objRequest.Abort();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                m_arrThreadRequests = new Hashtable();
            }
            m_arrThreadRequests.Clear();
        }

        /// <summary>
        /// Queues a GET under szKey without starting it; DoThreadWork starts it later. Reusing a
        /// key updates the URL, headers and strings of the existing entry but keeps its original
        /// m_szType and m_bComplete. A finished entry re-added this way is therefore skipped by
        /// DoThreadWork.
        /// </summary>
        public void AddThreadRequest(String sURL, cHeaderInfo objHeaderInfo, String szContent, String szAccept, String szKey)
        {
            if (m_arrThreadRequests == null)
            {
                m_arrThreadRequests = new Hashtable();
            }

            cMultiWebRequest objNew;

            if (m_arrThreadRequests.ContainsKey(szKey))
            {
                objNew = (cMultiWebRequest)m_arrThreadRequests[szKey];
            }
            else
            {
                objNew = new cMultiWebRequest();
                // The type is set only when the entry is created, so a key first added through the
                // POST overload stays POST.
                objNew.m_szType = "GET";
                m_arrThreadRequests.Add(szKey, objNew);
            }

            objNew.m_szKey = szKey;
            objNew.m_szURL = sURL;
            objNew.m_objHeaderInfo = objHeaderInfo;
            objNew.m_szContent = szContent;
            objNew.m_szAccept = szAccept;
        }

        /// <summary>
        /// Queues a POST, or updates the fields of an existing entry, and can start it at once.
        /// Instant start passes the raw m_iTimeoutSeconds. When that is 0, DoWork leaves the
        /// thread's own cWebRequest at its default, which TimeOutSeconds raises to 10.
        /// </summary>
        public void AddThreadRequest(String sURL, cHeaderInfo objHeaderInfo, String szContent, String szAccept, String szKey, String szPostData, Boolean bInstantStart)
        {
            if (m_arrThreadRequests == null)
            {
                m_arrThreadRequests = new Hashtable();
            }

            cMultiWebRequest objNew;

            if (m_arrThreadRequests.ContainsKey(szKey))
            {
                objNew = (cMultiWebRequest)m_arrThreadRequests[szKey];
            }
            else
            {
                objNew = new cMultiWebRequest();
                objNew.m_szType = "POST";
                m_arrThreadRequests.Add(szKey, objNew);
            }

            objNew.m_szPostData = szPostData;
            objNew.m_szKey = szKey;

            objNew.m_szURL = sURL;
            objNew.m_objHeaderInfo = objHeaderInfo;
            objNew.m_szContent = szContent;
            objNew.m_szAccept = szAccept;

            // Skipping finished or already started entries keeps a repeated call from spawning a
            // second thread for the same key.
            if (bInstantStart && !objNew.m_bComplete && !objNew.ThreadStarted)
            {
                objNew.Start(m_iTimeoutSeconds, m_szAppPath, m_szVersionString);
            }
        }

        /// <summary>
        /// Returns the entry even while it is still running, so callers must check m_bComplete
        /// before reading m_objResult. Returns null for an unknown key or when no map exists yet.
        /// </summary>
        public cMultiWebRequest GetThreadResult(String szKey)
        {
            cMultiWebRequest objResult = null;

            if (m_arrThreadRequests != null)
            {
                if (m_arrThreadRequests.ContainsKey(szKey))
                {
                    objResult = (cMultiWebRequest)m_arrThreadRequests[szKey];
                }
            }

            return objResult;
        }

        /// <summary>
        /// Returns null for an unknown key, while the request is still running, and when DoWork
        /// threw before it could store a result.
        /// </summary>
        public cWebRequestResult GetWebRequestThreadResult(String szKey)
        {
            cMultiWebRequest objResult = null;

            if (m_arrThreadRequests != null)
            {
                if (m_arrThreadRequests.ContainsKey(szKey))
                {
                    objResult = (cMultiWebRequest)m_arrThreadRequests[szKey];
                    if (objResult != null)
                    {
                        return objResult.m_objResult;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts every entry that is neither complete nor started, then polls every 200 ms until
        /// all are complete or iTimeOutSeconds of wall-clock time have passed. With 5 seconds that
        /// allows about 25 polls. The map is returned either way, and entries still running keep
        /// going in the background.
        /// </summary>
        public Hashtable DoThreadWork(int iTimeOutSeconds, int iWebCallTimeout, String szAppPath, String szVersionString)
        {
            if (m_arrThreadRequests != null)
            {
                if (m_arrThreadRequests.Count > 0)
                {
                    cMultiWebRequest objRequest;

                    foreach (DictionaryEntry objEntList in m_arrThreadRequests)
                    {
                        objRequest = (cMultiWebRequest)objEntList.Value;

                        if (!objRequest.m_bComplete && !objRequest.ThreadStarted)
                        {
                            objRequest.Start(iWebCallTimeout, szAppPath, szVersionString);
                        }
                    }

                    // The deadline is measured from after the threads are started, so slow thread
                    // start-up does not eat into the wait.
                    DateTime dtExpires = DateTime.Now.AddSeconds(iTimeOutSeconds);
                    int iRunning = 0;

                    while (DateTime.Now < dtExpires)
                    {
                        iRunning = 0;
                        foreach (DictionaryEntry objEntList in m_arrThreadRequests)
                        {
                            objRequest = (cMultiWebRequest)objEntList.Value;
                            if (!objRequest.m_bComplete)
                            {
                                iRunning++;
                                // One unfinished entry is enough to keep waiting, so iRunning is
                                // only ever 0 or 1.
                                break;
                            }
                        }

                        if (iRunning == 0)
                        {
                            break;
                        }

                        Thread.Sleep(200);
                    }
                }
            }
            return m_arrThreadRequests;
        }

        /// <summary>
        /// Returns a text value using fixed fallbacks. If a child element named szField exists, the
        /// method uses the element's first child: if that child has children, the grandchild's
        /// value is returned; otherwise the child's own value is returned. An empty element gives
        /// its OuterXml, such as "&lt;maneuver /&gt;". If no such child element exists, the same
        /// rules are applied to objInspectNode itself.
        /// </summary>
        private static String GetNodeVal(XmlNode objInspectNode, String szField)
        {
            XmlElement objNode = objInspectNode[szField];
            if (objNode != null)
            {
                if (objNode.HasChildNodes)
                {
                    // For <distance><value>120</value></distance> the first child is <value>,
                    // which has a text child, so "120" is returned. For
                    // <travel_mode>DRIVING</travel_mode> the first child is the text node itself,
                    // so "DRIVING" is returned.
                    XmlNode objChildNode = objNode.ChildNodes[0];
                    if (objChildNode != null)
                    {
                        if (objChildNode.HasChildNodes)
                        {
                            XmlNode objChildNode2 = objChildNode.ChildNodes[0];
                            if (objChildNode2 != null)
                            {
                                return objChildNode2.Value;
                            }
                        }
                        else
                        {
                            return objChildNode.Value;
                        }
                    }
                }
                else
                {
                    if (objNode.Value != null)
                    {
                        return objNode.Value;
                    }
                    else
                    {
                        // An XmlElement's Value is null, so an empty element takes this branch and
                        // yields its markup rather than an empty string.
                        if (objNode.OuterXml != null)
                        {
                            return objNode.OuterXml;
                        }
                    }
                }
            }
            else
            {
                if (objInspectNode.HasChildNodes)
                {
                    XmlNode objChildNode = objInspectNode.ChildNodes[0];
                    if (objChildNode != null)
                    {
                        if (objChildNode.HasChildNodes)
                        {
                            XmlNode objChildNode2 = objChildNode.ChildNodes[0];
                            if (objChildNode2 != null)
                            {
                                return objChildNode2.Value;
                            }
                        }
                        else
                        {
                            return objChildNode.Value;
                        }
                    }
                }
                else
                {
                    if (objInspectNode.Value != null)
                    {
                        return objInspectNode.Value;
                    }
                    else
                    {
                        if (objInspectNode.OuterXml != null)
                        {
                            return objInspectNode.OuterXml;
                        }
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Only a value above 0 is added to the X-Pos-Details header.
        /// </summary>
        public int Terminal
        {
            get
            {
                return m_iTerminal;
            }
            set
            {
                m_iTerminal = value;
            }
        }

        /// <summary>
        /// Reads as empty instead of null, so the Length checks in SetTimeOut need no null test.
        /// </summary>
        public String CompanyCode
        {
            get
            {
                if (m_szCompanyCode == null)
                {
                    return String.Empty;
                }
                else
                {
                    return m_szCompanyCode;
                }
            }
            set
            {
                m_szCompanyCode = value;
            }
        }

        public String Location
        {
            get
            {
                if (m_szLocation == null)
                {
                    return String.Empty;
                }
                else
                {
                    return m_szLocation;
                }
            }
            set
            {
                m_szLocation = value;
            }
        }

        /// <summary>
        /// Same pattern as CloseMemoryStream: errors are swallowed and the caller's variable is set
        /// to null.
        /// </summary>
        private void CloseDataStream(ref Stream dataStream)
        {
            if (dataStream != null)
            {
                try
                {
                    dataStream.Close();
                }
                catch (Exception)
                {

                }

                try
                {
                    dataStream.Dispose();
                }
                catch (Exception)
                {
                }

                dataStream = null;

            }
        }

        /// <summary>
        /// Sets the caller's variable to null and does nothing else with the response.
        /// </summary>
        private void CloseChannels(ref HttpResponseMessage resp)
        {
            if (resp != null)
            {
                resp = null;
            }
        }

        /// <summary>
        /// Disposes the handler, then the token, then the client, setting each field to null and
        /// swallowing errors. Fields that are already null are skipped, so calling it twice, as
        /// GetFile does around its retries, changes nothing.
        /// </summary>
        private void CloseWebRequest()
        {
            if (m_objClientHandler != null)
            {
                try
                {
                    m_objClientHandler.Dispose();
                }
                catch (Exception)
                {

                }
                m_objClientHandler = null;
            }

            if (m_objCancelToken != null)
            {
                try
                {
                    m_objCancelToken.Dispose();
                }
                catch (Exception)
                {

                }
                m_objCancelToken = null;
            }

            if (m_objWebRequest != null)
            {
                try
                {
                    m_objWebRequest.Dispose();
                }
                catch (Exception)
                {

                }
                m_objWebRequest = null;
            }
        }

        private void InitWebRequest(String szURL, String szAccept, String szContentType, cHeaderInfo objHeader, byte[] byteArray, String szMethod, ref cWebRequestResult objRet)
        {
            m_objClientHandler = new HttpClientHandler();
            // With auto-redirect left on, the handler follows redirects itself and
            // HandleResponseStream only ever sees the final response.
            if (DisableRedirect)
            {
                m_objClientHandler.AllowAutoRedirect = false;
            }

            try
            {

                m_objWebRequest = new HttpClient(m_objClientHandler);
            }
            catch (Exception Ex)
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = Ex.Message;
                CloseWebRequest();
            }

            if (m_objWebRequest != null)
            {

                m_objWebRequest.DefaultRequestHeaders.Accept.Clear();
                m_objWebRequest.DefaultRequestHeaders.Add("Pragma", "no-cache");

                // Add validates the value, so a malformed Accept string throws. The throw is
                // swallowed and the call goes ahead without an Accept header.
                if (szAccept != null)
                {
                    if (szAccept.Length > 0)
                    {
                        try
                        {
                            m_objWebRequest.DefaultRequestHeaders.Add("Accept", szAccept);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                // Despite its name, SetTimeOut also adds the user agent and the X-Pos-Details
                // header.
                SetTimeOut(ref m_objWebRequest);

                if (objHeader != null)
                {
                    // A header the client rejects does not stop the call. It only makes
                    // m_bHeadersOK false.
                    objRet.m_bHeadersOK = objHeader.InitHeaders(ref m_objWebRequest);
                }
                else
                {
                    objRet.m_bHeadersOK = true;
                }
            }
        }

        /// <summary>
        /// Fetches an HTML directory listing and turns each "&lt;br&gt;"-separated row into a
        /// cFileInfo. A row is kept only when it has a colon, a non-empty time and link, and a size
        /// that parses to a positive number. An empty page returns no error and a null m_arrFiles.
        /// </summary>
        public cGetFilesResult GetFiles(String szURL)
        {
            cGetFilesResult objRes = new cGetFilesResult();

            cWebRequestResult objRet = DoGETRequest(szURL, null, "", "");
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                if (objRet.m_szData.Length > 0)
                {
                    // Line breaks are removed first so that rows are split by "<br>" alone.
                    String szFiles = objRet.m_szData.Replace("\n", "");
                    szFiles = szFiles.Replace("\r", "");

                    int iPos = 0;

                    while (iPos >= 0)
                    {
                        iPos = szFiles.IndexOf("<br>");
                        if (iPos > -1)
                        {
                            String szText = Strings.Mid(szFiles, 1, iPos);
                            if (szText.Length > 0)
                            {
                                String szDate = String.Empty;
                                String szTime = String.Empty;
                                String szSize = String.Empty;
                                String szFile = String.Empty;

                                // Positions are 0-based from IndexOf but 1-based in Strings.Mid.
                                // With the colon at index c, the time is the 9 characters from
                                // index c-3, the date is the first c-3 characters, and the size
                                // text starts at index c+6. For " 10:05 AM     512 <A", the time
                                // trims to "10:05 AM" and the size text starts just after "AM".
                                int iPos2 = szText.IndexOf(":");
                                if (iPos2 > -1)
                                {
                                    szTime = Strings.Mid(szText, iPos2 - 2, 9);
                                    szDate = Strings.Mid(szText, 1, iPos2 - 3);
                                    szSize = Strings.Mid(szText, iPos2 + 7);

                                    int iPos3 = szSize.IndexOf("<");
                                    if (iPos3 > -1)
                                    {
                                        // Keeps iPos3-1 characters, which drops the character just
                                        // before "<". "     512 <A" becomes "     512", which
                                        // trims to "512".
                                        szSize = Strings.Mid(szSize, 1, iPos3 - 1);
                                    }

                                    szTime = Strings.Trim(szTime);
                                    szDate = Strings.Trim(szDate);
                                    szSize = Strings.Trim(szSize);

                                    iPos2 = szText.IndexOf("<A HREF=");
                                    if (iPos2 > -1)
                                    {
                                        // 1-based start iPos2+10 skips the 9 characters of `<A
                                        // HREF="`, and the text is then cut at the closing `">`.
                                        // That leaves just the link target, whose last path
                                        // segment becomes the file name.
                                        szFile = Strings.Mid(szText, iPos2 + 10);

                                        iPos3 = szFile.IndexOf("\">");
                                        if (iPos3 > -1)
                                        {
                                            szFile = Strings.Mid(szFile, 1, iPos3);
                                        }
                                    }

                                    if (szTime.Length > 0 && szFile.Length > 0)
                                    {
                                        long lSize = StringToLong(szSize);
                                        if (lSize > 0)
                                        {
                                            cFileInfo objFile = new cFileInfo();
                                            // An unparsable date or time leaves DateTime's default
                                            // value in place instead of dropping the row.
                                            DateTime dtDate = StringToDate_USFormatString(szDate);
                                            objFile.m_dtDateTime = StringToTime(dtDate, szTime);
                                            objFile.m_lSize = lSize;
                                            objFile.m_szFileName = GetFileName(szFile);

                                            int iPosL;
                                            if (objRes.m_arrFiles == null)
                                            {
                                                iPosL = 0;
                                            }
                                            else
                                            {
                                                iPosL = objRes.m_arrFiles.Length;
                                            }

                                            // The array grows by one element for each file kept.
                                            Array.Resize(ref objRes.m_arrFiles, iPosL + 1);
                                            objRes.m_arrFiles[iPosL] = objFile;
                                        }
                                    }
                                }
                            }

                            // 1-based start iPos+5 is the first character after the 4-character
                            // "<br>". Any text after the last "<br>" is never parsed.
                            szFiles = Strings.Mid(szFiles, iPos + 5);
                        }
                    }
                }
            }
            else
            {
                objRes.m_bError = true;
                objRes.m_szError = objRet.m_szError;
            }

            return objRes;
        }

        /// <summary>
        /// Keeps the part after the last directory separator. Any exception from Path.GetFileName
        /// yields an empty string.
        /// </summary>
        private string GetFileName(String szFileName)
        {
            String szFile = String.Empty;

            try
            {
                szFile = Path.GetFileName(szFileName);
            }
            catch (Exception)
            {
                szFile = String.Empty;
            }

            return szFile;
        }


        /// <summary>
        /// A null, empty or unparsable string gives 0.
        /// </summary>
        private int StringToInt(String szTemp)
        {
            Int32 iTemp = 0;
            if (szTemp != null)
            {
                if (szTemp.Length > 0)
                {
                    try
                    {
                        iTemp = Conversions.ToInteger(szTemp);
                    }
                    catch (Exception)
                    {
                        iTemp = 0;
                    }
                }
            }
            return iTemp;
        }


        /// <summary>
        /// Combines dtDate's day with a time string. An AM or PM suffix, in any case, is stripped
        /// and "h:mm" is expected, converted to 24 hours: "1:15PM" gives 13:15 and "12:30AM" gives
        /// 00:30. Without a suffix, "h:m:s" is required. Any other shape or bad number returns
        /// DateTime's default value, not dtDate.
        /// </summary>
        private DateTime StringToTime(DateTime dtDate, String szTime)
        {
            // This split is used only by the branch without a suffix; the branch with a suffix
            // splits again after stripping the two letters.
            String[] arrVal = szTime.Split(':');

            DateTime dtRet = new DateTime();

            String szHours;
            String szMins;
            String szSec;

            String szPeriod = String.Empty;

            if (szTime.ToUpper().EndsWith("AM"))
            {
                szPeriod = "AM";
                szTime = Strings.Mid(szTime, 1, szTime.Length - 2);
            }

            if (szTime.ToUpper().EndsWith("PM"))
            {
                szPeriod = "PM";
                szTime = Strings.Mid(szTime, 1, szTime.Length - 2);
            }

            if (szPeriod.Length > 0)
            {
                arrVal = szTime.Split(':');
                if (arrVal.Length == 2)
                {
                    szHours = arrVal[0];
                    szMins = arrVal[1];

                    int iHours = StringToInt(szHours);
                    int iMins = StringToInt(szMins);

                    if (szPeriod == "PM" && iHours < 12)
                    {
                        iHours = iHours + 12;
                    }

                    if (szPeriod == "AM" && iHours == 12)
                    {
                        iHours = 0;
                    }

                    try
                    {
                        dtRet = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, iHours, iMins, 0);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                if (arrVal.Length == 3)
                {
                    szHours = arrVal[0];
                    szMins = arrVal[1];
                    szSec = arrVal[2];
                    try
                    {
                        dtRet = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, Conversions.ToInteger(szHours), Conversions.ToInteger(szMins), Conversions.ToInteger(szSec));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return dtRet;
        }


        /// <summary>
        /// Reads month, day and year in that order, separated by "/" or else by "-", with the time
        /// at midnight. Anything other than three parts, or values DateTime rejects, returns
        /// DateTime's default value.
        /// </summary>
        private static DateTime StringToDate_USFormatString(String szDate)
        {
            String[] arrVal = szDate.Split('/');

            DateTime dtRet = new DateTime();

            String szMonth;
            String szDay;
            String szYear;

            if (arrVal.Length == 3)
            {
                szMonth = arrVal[0];

                szDay = arrVal[1];

                szYear = arrVal[2];

                try
                {
                    dtRet = new DateTime(Conversions.ToInteger(szYear), Conversions.ToInteger(szMonth), Conversions.ToInteger(szDay), 0, 0, 0);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                arrVal = szDate.Split('-');
                if (arrVal.Length == 3)
                {
                    szMonth = arrVal[0];

                    szDay = arrVal[1];

                    szYear = arrVal[2];

                    try
                    {
                        dtRet = new DateTime(Conversions.ToInteger(szYear), Conversions.ToInteger(szMonth), Conversions.ToInteger(szDay), 0, 0, 0);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return dtRet;
        }

        /// <summary>
        /// A null, empty or unparsable string gives 0, which GetFiles treats as "skip this row".
        /// </summary>
        private static long StringToLong(String szTemp)
        {
            long lTemp = 0;
            if (szTemp != null)
            {
                if (szTemp.Length > 0)
                {
                    try
                    {
                        lTemp = Conversions.ToLong(szTemp);
                    }
                    catch (Exception)
                    {
                        lTemp = 0;
                    }
                }
            }
            return lTemp;
        }

        private Boolean DirectoryExists(String szDir)
        {
            bool bRes = false;

            try
            {
                bRes = Directory.Exists(szDir);
            }
            catch (Exception)
            {
                bRes = false;
            }

            return bRes;
        }


        /// <summary>
        /// Returns true when the folder already existed or was created. If the existence check
        /// throws, creation is still tried, but the result is false even when creation succeeds.
        /// </summary>
        private Boolean CreateFolder(String szFolder)
        {
            Boolean bExists = false;

            Boolean bError = false;

            try
            {
                bExists = Directory.Exists(szFolder);
            }
            catch (Exception)
            {
                bError = true;
            }

            if (!bExists)
            {
                try
                {
                    Directory.CreateDirectory(szFolder);
                }
                catch (Exception)
                {
                    bError = true;
                }
            }

            return !bError;
        }

        /// <summary>
        /// Makes up to five attempts, 300 ms apart. Each attempt first deletes the file and then
        /// opens it for overwrite in the given encoding. Returns null after five failures. The name
        /// written back through ref is always the same name passed in.
        /// </summary>
        private StreamWriter OpenStreamWriter(ref String szFileName, Encoding objEncoding)
        {
            StreamWriter objRet = null;

            int iTrys = 0;

            String szNewFileName = String.Empty;

            for (iTrys = 1; iTrys <= 5; iTrys++)
            {
                szNewFileName = szFileName;

                DeleteFile(szNewFileName);

                try
                {
                    objRet = new StreamWriter(szNewFileName, false, objEncoding);

                }
                catch (Exception)
                {
                    objRet = null;
                }

                if (objRet != null)
                {
                    szFileName = szNewFileName;
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(300);
                }
            }
            return objRet;
        }

        /// <summary>
        /// Returns true for a null name, a missing file or a successful delete. A locked file gets
        /// up to five tries, 300 ms apart.
        /// </summary>
        private Boolean DeleteFile(String szFileName)
        {
            bool bRes = false;

            if (szFileName != null)
            {
                if (FileExists(szFileName))
                {
                    for (int iTry = 1; iTry <= 5; iTry++)
                    {
                        try
                        {
                            File.Delete(szFileName);
                            bRes = true;
                        }
                        catch (Exception)
                        {
                            bRes = false;
                        }

                        if (bRes)
                        {
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                }
                else
                {
                    bRes = true;
                }
            }
            else
            {
                bRes = true;
            }
            return bRes;
        }

        /// <summary>
        /// Writes a replay record for a failed request into FailedHttp, creating that folder and
        /// its CantSend subfolder first. Each line holds fields separated by char 3: URL, one
        /// HEADER line per request header, TRYS, CONTENTTYPE, METHOD and ACCEPT, with the body
        /// written raw last. If no writer can be opened, nothing is written and no error is
        /// reported.
        /// </summary>
        public void SaveFailedRequest(cWebRequestResult objResult, String szFileName, int iTrys)
        {

            String szDir = m_szAppPath + "FailedHttp";
            if (!DirectoryExists(szDir))
            {
                CreateFolder(szDir);
            }

            if (!DirectoryExists(szDir + "\\CantSend"))
            {
                CreateFolder(szDir + "\\CantSend");
            }

            if (szFileName.Length == 0)
            {
                // Without a given name, the file is called year, month and day (each padded to two
                // digits), then a new GUID, then ".txt", so names never collide.
                szFileName = szDir + "\\" + DateAndTime.Now.Year.ToString() + DateAndTime.Now.Month.ToString().PadLeft(2, '0') + DateAndTime.Now.Day.ToString().PadLeft(2, '0') + Guid.NewGuid().ToString() + ".txt";
            }

            StreamWriter objW = OpenStreamWriter(ref szFileName, Encoding.UTF8);
            if (objW != null)
            {
                objW.WriteLine("URL" + (char)3 + objResult.m_szURLUsed);
                if (objResult.m_objHeaders != null)
                {
                    foreach (cHeaderInfo.cHeaderInfoRec objHeader in objResult.m_objHeaders.m_arrHeaders)
                    {
                        objW.WriteLine("HEADER" + (char)3 + objHeader.HeaderName + (char)3 + objHeader.HeaderValue);
                    }
                }
                objW.WriteLine("TRYS" + (char)3 + iTrys.ToString());
                objW.WriteLine("CONTENTTYPE" + (char)3 + objResult.m_szContentTypeUsed);
                objW.WriteLine("METHOD" + (char)3 + objResult.m_szMethodUsed);
                objW.WriteLine("ACCEPT" + (char)3 + objResult.m_szAccecptUsed);
                // ResendFailedRequest joins body lines with no separator, so a body containing
                // line breaks is read back as one line.
                objW.WriteLine(objResult.m_szDataToPostUsed);
                CloseStreamWriter(ref objW);
            }
        }

        /// <summary>
        /// Returns false only when Close throws, which is where the buffered text gets flushed.
        /// </summary>
        private Boolean CloseStreamWriter(ref StreamWriter fs)
        {
            bool bRet = true;

            if (fs != null)
            {
                try
                {
                    fs.Close();
                }
                catch (Exception)
                {
                    bRet = false;
                }

                try
                {
                    fs.Dispose();
                }
                catch (Exception)
                {
                }

                fs = null;
            }
            return bRet;
        }


        private Boolean FileExists(String szFile)
        {
            bool bRes = false;

            try
            {
                bRes = File.Exists(szFile);
            }
            catch (Exception)
            {
                bRes = false;
            }

            return bRes;
        }

        /// <summary>
        /// Returns null when the file is missing. Otherwise it tries up to five times, 300 ms
        /// apart, in case the file is locked. A null encoding leaves StreamReader to choose its own
        /// default.
        /// </summary>
        private StreamReader OpenFileStreamReader(String szFileName, Encoding objEncoding)
        {
            StreamReader objRet = null;

            if (FileExists(szFileName))
            {
                for (int iTry = 1; iTry <= 5; iTry++)
                {
                    try
                    {
                        if (objEncoding == null)
                        {
                            objRet = new StreamReader(szFileName);
                        }
                        else
                        {
                            objRet = new StreamReader(szFileName, objEncoding);
                        }
                    }
                    catch (Exception)
                    {
                        objRet = null;
                    }

                    if (objRet != null)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(300);
                    }
                }
            }
            return objRet;
        }


        /// <summary>
        /// Replays a record written by SaveFailedRequest. Only a METHOD of POST is sent; any other
        /// method returns null and the record is rewritten. On success the file is deleted and the
        /// result returned. Otherwise TRYS is raised by one. A record read with TRYS 120 reaches
        /// 121 and is moved to CantSend; one read with 5 is saved back with 6.
        /// </summary>
        public cWebRequestResult ResendFailedRequest(String szFileName)
        {
            cWebRequestResult objRes = null;

            StreamReader objF = OpenFileStreamReader(szFileName, Encoding.UTF8);
            if (objF != null)
            {
                String szLine = "";
                cWebRequestResult objRet = new cWebRequestResult();
                int iTrys = 0;

                objRet.m_szDataToPostUsed = "";
                objRet.m_szMethodUsed = "";

                while (szLine != null)
                {
                    szLine = objF.ReadLine();
                    if (szLine != null)
                    {
                        if (szLine.Length > 0)
                        {
                            // Splits on char 3. A line with too few fields, such as HEADER with no
                            // value, throws IndexOutOfRange inside the try, so that line is
                            // skipped.
                            String[] arrWords = szLine.Split((char)3);
                            try
                            {
                                switch (arrWords[0])
                                {
                                    case "TRYS":
                                        {
                                            iTrys = StringToInt(arrWords[1]);
                                            break;
                                        }

                                    case "URL":
                                        {
                                            objRet.m_szURLUsed = arrWords[1];
                                            break;
                                        }


                                    case "HEADER":
                                        {
                                            if (objRet.m_objHeaders == null)
                                            {
                                                objRet.m_objHeaders = new cHeaderInfo();
                                            }

                                            objRet.m_objHeaders.AddHeader(arrWords[1], arrWords[2]);
                                            break;
                                        }

                                    case "CONTENTTYPE":
                                        {
                                            objRet.m_szContentTypeUsed = arrWords[1];
                                            break;
                                        }

                                    case "METHOD":
                                        {
                                            objRet.m_szMethodUsed = arrWords[1];
                                            break;
                                        }

                                    case "ACCEPT":
                                        {
                                            objRet.m_szAccecptUsed = arrWords[1];
                                            break;
                                        }
                                    // Lines without a known key form the body. Only the text
                                    // before any char 3 is kept, and lines are joined with no line
                                    // breaks. Empty lines were already skipped above.
                                    default:
                                        {
                                            objRet.m_szDataToPostUsed = objRet.m_szDataToPostUsed + arrWords[0];
                                            break;
                                        }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                CloseStreamReader(ref objF);


                // m_szMethodUsed starts empty, so a record with no METHOD line is never sent and
                // just has its count raised.
                if (objRet.m_szMethodUsed == "POST")
                {
                    objRes = DoPostRequest(objRet.m_szURLUsed, objRet.m_objHeaders, objRet.m_szDataToPostUsed, objRet.m_szContentTypeUsed, objRet.m_szAccecptUsed);
                }

                iTrys++;

                Boolean bSent = false;

                if (objRes != null)
                {
                    if (objRes.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
                    {
                        DeleteFile(szFileName);
                        // Resetting the count and setting bSent stops both the move and the
                        // rewrite below.
                        iTrys = 0;
                        bSent = true;
                    }
                }

                if (iTrys > 120)
                {
                    MoveFileEx(szFileName, m_szAppPath + "FailedHttp\\CantSend\\" + GetFileName(szFileName));
                }
                else
                {
                    if (!bSent)
                    {
                        // Rewrites the same file name. OpenStreamWriter deletes it first, so the
                        // record is replaced, not appended to.
                        SaveFailedRequest(objRet, szFileName, iTrys);
                    }
                }
            }

            return objRes;
        }

        /// <summary>
        /// bRet tracks failure and is inverted on return. Returns true when the source is missing
        /// or the move succeeded. Each of up to five tries clears the destination first and then
        /// moves the file. If the destination cannot be deleted, that try counts as failed.
        /// </summary>
        private Boolean MoveFileEx(String SourceFileName, String DestFileName)
        {
            bool bRet = false;

            if (!FileExists(SourceFileName))
            {
                bRet = true;
            }
            else
            {

                for (int iTry = 1; iTry <= 5; iTry++)
                {
                    bRet = !DeleteFile(DestFileName);

                    if (!bRet)
                    {
                        try
                        {
                            File.Move(SourceFileName, DestFileName);
                        }
                        catch (Exception)
                        {
                            bRet = true;
                        }
                    }


                    if (!bRet)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(300);
                    }
                }

            }

            return !bRet;
        }


        private static void CloseStreamReader(ref StreamReader fs)
        {
            if (fs != null)
            {
                try
                {
                    fs.Close();
                }
                catch (Exception)
                {
                }

                try
                {
                    fs.Dispose();
                }
                catch (Exception)
                {
                }

                fs = null;
            }
        }

        /// <summary>
        /// Sets the body's content type. The MediaTypeHeaderValue constructor accepts a bare media
        /// type only, so a utf-8 charset parameter is stripped out and set separately.
        /// "application/json; charset=utf-8" becomes "application/json" with CharSet "utf-8". Any
        /// other parameter makes the constructor throw; that throw is swallowed, and the body is
        /// then sent with no content type.
        /// </summary>
        private void DoContentType(ref ByteArrayContent byteContent, String szContentType)
        {
            if (!String.IsNullOrEmpty(szContentType))
            {
                String szCharSet = "";

                if (szContentType.ToLower().Contains("; charset=utf-8"))
                {
                    szContentType = szContentType.Replace("; charset=UTF-8", "");
                    szContentType = szContentType.Replace("; charset=utf-8", "");
                    szCharSet = "utf-8";
                }
                if (szContentType.ToLower().Contains(";charset=utf-8"))
                {
                    szContentType = szContentType.Replace(";charset=UTF-8", "");
                    szContentType = szContentType.Replace(";charset=utf-8", "");
                    szCharSet = "utf-8";
                }
                try
                {
                    byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(szContentType);
                    if (szCharSet.Length > 0)
                    {
                        try
                        {
                            byteContent.Headers.ContentType.CharSet = szCharSet;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }



        /// <summary>
        /// Posts szDataToPost as UTF-8. The URL, headers, body, content type and accept value are
        /// all recorded on the result so that SaveFailedRequest can write a replay record from it.
        /// </summary>
        public cWebRequestResult DoPostRequest(String sURL, cHeaderInfo objHeaderInfo, String szDataToPost, String szContentType, String szAccept)
        {
            cWebRequestResult objRet = new cWebRequestResult();
            Byte[] byteArray = null;

            objRet.m_szError = String.Empty;
            objRet.m_szData = String.Empty;

            objRet.m_objHeaders = objHeaderInfo;

            objRet.m_szMethodUsed = "POST";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;

            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            if (szDataToPost != null)
            {
                byteArray = System.Text.Encoding.UTF8.GetBytes(szDataToPost);
            }

            DateTime dtStartTime = DateTime.Now;

            // byteArray and the method name are passed in, but the client is only configured
            // there; the body is attached below.
            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "POST", ref objRet);

            ByteArrayContent byteContent = new ByteArrayContent(byteArray);

            DoContentType(ref byteContent, szContentType);

            m_objCancelToken = new CancellationTokenSource();

            // Wait blocks the calling thread. A failed task rethrows inside an AggregateException,
            // and its Message is what gets stored and later searched by SetErrorVars.
            var objAPIRequest = m_objWebRequest.PostAsync(sURL, byteContent, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";
            }

            // An HTTP error status does not throw. HandleResponseStream is where it becomes
            // eError.
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                // HttpClient buffers the whole body before the task completes by default, so this
                // duration covers the full exchange, not just the headers.
                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }

            // Must come before CloseWebRequest, because SetErrorVars reads m_objCancelToken and
            // CloseWebRequest disposes it and sets it to null.
            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;
        }

        /// <summary>
        /// Narrows an HTML or XML error page stored in m_szError to its readable part. If a
        /// "&lt;body&gt;" tag is found, line breaks are removed and the text between it and
        /// "&lt;/body&gt;" replaces the error. Otherwise, text from a `&lt;p xmlns=""&gt;` element
        /// up to its "&lt;/p&gt;" is used. With neither tag, the error is left as it was.
        /// </summary>
        private void DecodeXMLError(ref cWebRequestResult objRet)
        {
            if (objRet.m_szError != null)
            {
                if (objRet.m_szError.Length > 0)
                {


                    String szXMLError = objRet.m_szError;


                    String szStart = "<body>";
                    String szEnd = "</body>";

                    szXMLError = szXMLError.Replace("\n", "");
                    szXMLError = szXMLError.Replace("\r", "");

                    int iPos = szXMLError.ToLower().IndexOf(szStart);
                    if (iPos > -1)
                    {
                        // 1-based start iPos+6+1 is the first character after the 6-character
                        // "<body>"; the text is then cut just before "</body>".
                        String szBody = Strings.Mid(szXMLError, iPos + szStart.Length + 1);
                        iPos = szBody.ToLower().IndexOf(szEnd);
                        szXMLError = Strings.Mid(szBody, 1, iPos);
                    }


                    if (iPos == -1)
                    {
                        szStart = "<p xmlns=\"\">";

                        iPos = szXMLError.ToLower().IndexOf(szStart);
                        if (iPos > -1)
                        {
                            String szLeft = Strings.Mid(szXMLError, iPos);

                            szEnd = "</p>";
                            iPos = szLeft.ToLower().IndexOf(szEnd);
                            objRet.m_szError = Strings.Mid(szLeft, 1, iPos - 1);
                        }


                    }
                    else
                    {
                        objRet.m_szError = szXMLError;
                    }
                }
            }
        }

        /// <summary>
        /// ASCII decoding turns every byte above 127 into "?". A null array gives an empty string.
        /// </summary>
        public String ConvertByteArrayToString(System.Array arrBytes)
        {
            if (arrBytes != null)
            {
                ASCIIEncoding ascii_encoding = new ASCIIEncoding();
                return ascii_encoding.GetString((byte[])arrBytes, 0, arrBytes.Length);
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Invalid UTF-8 sequences come out as replacement characters rather than throwing. A null
        /// array gives an empty string.
        /// </summary>
        public String ConvertByteArrayToString_UTF8(System.Array arrBytes)
        {
            if (arrBytes != null)
            {
                UTF8Encoding utf8_encoding = new UTF8Encoding();
                return utf8_encoding.GetString((byte[]) arrBytes, 0, arrBytes.Length);
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Same steps as DoPostRequest but uses PUT. szDataToPost must not be null, because
        /// GetBytes runs before any result is built.
        /// </summary>
        public cWebRequestResult DoPUTRequest(String sURL, cHeaderInfo objHeaderInfo, String szDataToPost, String szContentType, String szAccept)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            var byteArray = System.Text.Encoding.UTF8.GetBytes(szDataToPost);

            DateTime dtStartTime = DateTime.Now;

            objRet.m_szData = String.Empty;

            objRet.m_szError = String.Empty;

            objRet.m_objHeaders = objHeaderInfo;

            objRet.m_szMethodUsed = "PUT";

            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;

            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "PUT", ref objRet);

            ByteArrayContent byteContent = new ByteArrayContent(byteArray);

            DoContentType(ref byteContent, szContentType);

            m_objCancelToken = new CancellationTokenSource();

            var objAPIRequest = m_objWebRequest.PutAsync(sURL, byteContent, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;
        }

        /// <summary>
        /// Same steps as DoPUTRequest but uses PATCH, with the same non-null requirement on
        /// szDataToPost.
        /// </summary>
        public cWebRequestResult DoPATCHRequest(String sURL, cHeaderInfo objHeaderInfo, String szDataToPost, String szContentType, String szAccept)
        {

            cWebRequestResult objRet = new cWebRequestResult();

            var byteArray = System.Text.Encoding.UTF8.GetBytes(szDataToPost);

            DateTime dtStartTime = DateTime.Now;

            objRet.m_szData = String.Empty;

            objRet.m_szError = String.Empty;

            objRet.m_objHeaders = objHeaderInfo;

            objRet.m_szMethodUsed = "PATCH";

            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;

            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "PATCH", ref objRet);

            ByteArrayContent byteContent = new ByteArrayContent(byteArray);

            DoContentType(ref byteContent, szContentType);

            m_objCancelToken = new CancellationTokenSource();

            var objAPIRequest = m_objWebRequest.PatchAsync(sURL, byteContent, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;

        }


        /// <summary>
        /// Changing this also changes what TimeOutSeconds reports, because the floor is applied
        /// when the value is read, not when it is stored.
        /// </summary>
        public int MinTimeout
        {
            get
            {
                return m_iMinTimeOut;
            }

            set
            {
                m_iMinTimeOut = value;
            }
        }


        /// <summary>
        /// Setting 5 with MinTimeout at 10 reads back as 10; setting 30 reads back as 30. The
        /// stored value itself is never changed.
        /// </summary>
        public int TimeOutSeconds
        {
            get
            {
                if (m_iTimeoutSeconds < MinTimeout)
                {
                    return MinTimeout;
                }
                else
                {
                    return m_iTimeoutSeconds;
                }
            }
            set
            {
                m_iTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// While no value has been set, this is a fixed prefix plus the version string, or empty
        /// when there is no version. Setting null brings back the derived value.
        /// </summary>
        public String UserAgent
        {
            get
            {
                if (m_szUserAgent == null)
                {
                    if (m_szVersionString != null)
                    {
                        if (m_szVersionString.Length > 0)
                        {
                            return "PosLink " + m_szVersionString;
                        }
                    }

                    return String.Empty;
                }
                else
                {
                    return m_szUserAgent;
                }
            }
            set
            {
                m_szUserAgent = value;
            }
        }



        /// <summary>
        /// Applies the per-instance settings to a new client before its first request. Timeout is
        /// set in whole seconds. The user agent goes through ParseAdd, which throws on a malformed
        /// value; that throw is swallowed. X-Pos-Details joins company, location and terminal with
        /// ":", skipping empty parts: company "AB", no location and terminal 4 give "AB:4".
        /// </summary>
        private void SetTimeOut(ref HttpClient objReq)
        {
            if (objReq != null)
            {
                // TimeOutSeconds is at least MinTimeout, so this is skipped only when both it and
                // MinTimeout are 0.
                if (TimeOutSeconds > 0)
                {
                    try
                    {
                        objReq.Timeout = new TimeSpan(0, 0, TimeOutSeconds);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (UserAgent.Length > 0)
                {
                    try
                    {
                        objReq.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
                    }
                    catch (Exception)
                    {
                    }
                }

                String szHeader = String.Empty;

                if (CompanyCode.Length > 0)
                {
                    if (szHeader.Length > 0)
                    {
                        szHeader += ":";
                    }
                    szHeader += CompanyCode;
                }

                if (Location.Length > 0)
                {
                    if (szHeader.Length > 0)
                    {
                        szHeader += ":";
                    }
                    szHeader += Location;
                }

                if (Terminal > 0)
                {
                    if (szHeader.Length > 0)
                    {
                        szHeader += ":";
                    }
                    szHeader += Terminal.ToString();
                }

                if (szHeader.Length > 0)
                {
                    try
                    {
                        objReq.DefaultRequestHeaders.Add("X-Pos-Details", szHeader);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }


        /// <summary>
        /// Copies the response stream to szFileName in 4 KB chunks. When lNeedBytes is positive it
        /// stops once that many bytes are written and flags an error if the total differs. A null
        /// or zero length is not checked. Error text then goes through DecodeXMLError.
        /// </summary>
        private void StreamToFile(Stream respStream, long? lNeedBytes, String szFileName, ref cWebRequestResult objRet)
        {
            // FileMode.Create overwrites any existing file. If it cannot be opened, the error is
            // recorded and the copy is skipped, but the length check below still runs, with 0
            // bytes written.
            if (respStream != null)
            {
                FileStream fs;
                Int32 iBytesWritten = 0;

                try
                {
                    fs = new FileStream(szFileName, FileMode.Create);
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                    fs = null;
                }


                if (fs != null)
                {
                    Byte[] buffer = new Byte[4096];

                    Int32 iBytesRead = 1;
                    while (iBytesRead > 0)
                    {
                        try
                        {
                            iBytesRead = respStream.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception Ex)
                        {
                            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                            objRet.m_szError = Ex.Message;
                            // -1 ends the loop the same way end-of-stream does, while keeping the
                            // recorded error.
                            iBytesRead = -1;
                        }

                        if (iBytesRead > 0)
                        {
                            try
                            {
                                fs.Write(buffer, 0, iBytesRead);
                                iBytesWritten = iBytesWritten + iBytesRead;
                            }
                            catch (Exception Ex)
                            {
                                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                                objRet.m_szError = Ex.Message;
                                break;
                            }
                        }

                        // A null length compares as false, so the loop runs to end-of-stream. With
                        // 10000 needed, reads of 4096, 4096 and 1808 bytes reach the total and
                        // stop without a further read.
                        if (lNeedBytes > 0)
                        {
                            if (iBytesWritten >= lNeedBytes)
                                break;
                        }
                    }
                    fs.Close();
                }

                if (lNeedBytes > 0)
                {
                    if (iBytesWritten != lNeedBytes)
                    {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        // A read or write error found earlier keeps its own message.
                        if (objRet.m_szError.Length == 0)
                        {
                            objRet.m_szError = "Failed To Download File";
                        }
                    }
                }

                if (fs != null)
                {
                    fs.Dispose();
                    fs = null;
                }

                // After a clean copy m_szError is empty, so this changes nothing.
                DecodeXMLError(ref objRet);
            }
        }

        /// <summary>
        /// Downloads szFileOnServer from szURL into szLocalPath, saving it as szToLocalFile, or
        /// under the server name when szToLocalFile is empty. The target is deleted first, and the
        /// method returns at once if that fails. Up to five attempts are made, 500 ms apart, but
        /// only a call that gives no response at all is retried. The body is then written to disk,
        /// checked against Content-Length, and the file is deleted on any error.
        /// </summary>
        public cWebRequestResult GetFile(String szURL, String szFileOnServer, String szLocalPath, Label lblText, String szToLocalFile)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = String.Empty;
            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;

            if (String.IsNullOrEmpty(szToLocalFile))
            {
                szToLocalFile = szFileOnServer;
            }

            // Strings.Mid at position Length reads the last character, so a backslash is added
            // only when one is missing.
            if (Strings.Mid(szLocalPath, szLocalPath.Length, 1) != "\\")
            {
                szLocalPath += "\\";
            }

            if (!DeleteFile(szLocalPath + szToLocalFile))
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Cannot Delete File: " + szLocalPath + szToLocalFile;
                return objRet;
            }

            Stream respStream = null;
            int iTrys = 0;

            long? lContentLength = 0;

            // The base URL gets a trailing "/" so that it can be joined directly with the file
            // name.
            if (!szURL.EndsWith("/"))
                szURL += "/";

            HttpResponseMessage resp = null;

            for (iTrys = 1; iTrys <= 5; iTrys++)
            {
                // Each attempt disposes the previous one's client before building its own, and the
                // last is disposed by CloseWebRequest at the end.
                CloseWebRequest();
                InitWebRequest(szURL + szFileOnServer, string.Empty, string.Empty, null, null, "GET", ref objRet);

                if (m_objWebRequest != null)
                {
                    m_objCancelToken = new CancellationTokenSource();

                    var objAPIRequest = m_objWebRequest.GetAsync(szURL + szFileOnServer, m_objCancelToken.Token);

                    if (!objAPIRequest.IsCanceled)
                    {
                        try
                        {
                            objAPIRequest.Wait();
                        }
                        catch (Exception Ex)
                        {
                            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                            objRet.m_szError = Ex.Message;
                        }
                    }
                    else
                    {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "Request Canceled";

                    }

                    // A faulted or cancelled task gives no response, so the loop pauses and tries
                    // again. If all five attempts fail, the last attempt's error text is what
                    // remains.
                    resp = objAPIRequest.IsCompletedSuccessfully ? objAPIRequest.Result : null;

                    if (resp != null)
                    {
                        // Clears the error left by any earlier failed attempt, so only this
                        // response decides the outcome.
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;
                        objRet.m_szError = String.Empty;

                        // An HTTP error status is an error, as in HandleResponseStream, so the
                        // saved page is deleted below.
                        objRet.m_iStatusCode = resp.StatusCode;
                        if (!resp.IsSuccessStatusCode)
                        {
                            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                            objRet.m_szError = resp.ReasonPhrase;
                        }

                        respStream = resp.Content.ReadAsStreamAsync().Result;

                        try
                        {
                            // ContentLength is null when the server sends no Content-Length
                            // header, and StreamToFile then skips the size check.
                            lContentLength = resp.Content.Headers.ContentLength;
                        }
                        catch (Exception)
                        {
                            lContentLength = 0;
                        }

                        // Any response ends the retries, including an HTTP error status.
                        break;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
            }

            if (respStream != null)
            {
                StreamToFile(respStream, lContentLength, szLocalPath + szToLocalFile, ref objRet);
                CloseDataStream(ref respStream);
                CloseChannels(ref resp);
            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError)
            {
                // Removes a partial file or a saved error page, so the target only ever holds a
                // complete download.
                DeleteFile(szLocalPath + szToLocalFile);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;
        }

        /// <summary>
        /// When called from a worker thread, it re-enters itself on the control's thread through a
        /// blocking Invoke. A value of 0 also sets the range to 0–100 and shows the bar. Values
        /// must stay within 0–100, because the Value setter rejects anything outside
        /// Minimum–Maximum.
        /// </summary>
        private void UpdateProgressBar(ProgressBar objControl, int iVal)
        {
            if (objControl != null)
            {
                if (objControl.InvokeRequired)
                {
                    var d = new DelegateUpdateProgressBar(UpdateProgressBar);
                    try
                    {
                        objControl.Invoke(d, new object[] { objControl, iVal });
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    if (iVal == 0)
                    {
                        objControl.Maximum = 100;
                        objControl.Minimum = 0;
                        objControl.Visible = true;
                    }

                    objControl.Value = iVal;
                    objControl.Update();
                }
            }
        }

        /// <summary>
        /// Fills objRet from a response: status code, all headers, error text for a non-success
        /// status, the redirect target for a 302, and the body. The body is read only when a
        /// Content-Type header is present, 6 KB at a time, into m_arrBytes, moving the progress bar
        /// as it goes. It is then decoded into m_szData, or into m_szError on an error status. With
        /// no Content-Type, m_arrBytes stays null and m_szData stays as the caller left it.
        /// </summary>
        private void HandleResponseStream(ref HttpResponseMessage resp, ref cWebRequestResult objRet)
        {
            if (resp != null)
            {
                bool bUTF8 = false;

                objRet.m_iStatusCode = resp.StatusCode;

                HandleResponseHeaders(resp, ref objRet);

                UpdateProgressBar(ProgressBar, 0);

                if (!resp.IsSuccessStatusCode)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = resp.ReasonPhrase;

                    // Only a 302 records its Location. Other redirect codes are left as plain
                    // errors.
                    if (objRet.m_iStatusCode == HttpStatusCode.Found)
                    {
                        if (resp.Headers.Location != null)
                        {
                            objRet.RedirectUrl = resp.Headers.Location.ToString();
                        }
                    }
                }

                if (resp.Content.Headers.ContentType != null)
                {
                    if (resp.Content.Headers.ContentType.CharSet != null)
                    {
                        // Any charset containing "utf-8" selects UTF-8 decoding. Any other charset
                        // is decoded as ASCII.
                        if (resp.Content.Headers.ContentType.CharSet.ToLower().IndexOf("utf-8") > -1)
                            bUTF8 = true;
                    }
                    else
                    {
                        // A missing charset, as JSON sends, is read as UTF-8, which ASCII text
                        // also is.
                        bUTF8 = true;
                    }

                    Stream respStream = resp.Content.ReadAsStreamAsync().Result;
                    if (respStream != null)
                    {
                        long? lAmount = resp.Content.Headers.ContentLength;

                        Byte[] buffer = new Byte[6144];

                        Int32 iBytesRead = 0;
                        long lTotalRead = 0;

                        try
                        {
                            iBytesRead = respStream.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception)
                        {
                            iBytesRead = 0;
                        }

                        while (iBytesRead > 0)
                        {
                            lTotalRead += iBytesRead;

                            // Progress is in percent of Content-Length. With 12288 bytes, the
                            // reads of 6144 bytes move the bar to 50 and then 100. Without a
                            // length, the bar stays at 0.
                            if (lAmount.HasValue && lAmount.Value > 0)
                            {
                                UpdateProgressBar(ProgressBar, (int)Math.Min(100, lTotalRead * 100 / lAmount.Value));
                            }

                            // Appends exactly the bytes read this time, not the whole 6 KB buffer.
                            AddToArray(buffer, ref objRet.m_arrBytes, iBytesRead);

                            try
                            {
                                iBytesRead = respStream.Read(buffer, 0, buffer.Length);
                            }
                            catch (Exception)
                            {
                                iBytesRead = 0;
                                // A read failure throws away everything read so far, so the
                                // decoded text is empty.
                                objRet.m_arrBytes = null;
                            }
                        }

                        // On an error status, the body text replaces the reason phrase. An empty
                        // body therefore leaves m_szError empty.
                        if (!resp.IsSuccessStatusCode)
                        {
                            if (bUTF8)
                            {
                                objRet.m_szError = ConvertByteArrayToString_UTF8(objRet.m_arrBytes);
                            }
                            else
                            {
                                objRet.m_szError = ConvertByteArrayToString(objRet.m_arrBytes);
                            }
                        }
                        else
                        {
                            if (bUTF8)
                            {
                                objRet.m_szData = ConvertByteArrayToString_UTF8(objRet.m_arrBytes);
                            }
                            else
                            {
                                objRet.m_szData = ConvertByteArrayToString(objRet.m_arrBytes);
                            }
                        }
                    }
                    CloseDataStream(ref respStream);
                }
            }
        }

        /// <summary>
        /// Sets flags on a failed result by looking for known phrases in m_szError; several flags
        /// can be set by one message. Connect, time-out, dropped-connection and media-type flags
        /// are only set here. TLS and SSL matches also call cHttpsCerts. A message containing
        /// "...on a send. Unable to read data..." also contains the shorter send phrase, so
        /// HandleTLS runs twice for it.
        /// </summary>
        private void SetErrorVars(ref cWebRequestResult objRet)
        {
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError)
            {
                if (objRet.m_szError.IndexOf("Unable to connect to the remote server") > -1)
                {
                    objRet.m_bConnectError = true;
                }

                if (objRet.m_szError.ToLower().IndexOf("the remote name could not be resolved") > -1)
                {
                    objRet.m_bConnectError = true;
                }

                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send") > -1)
                {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }

                if (objRet.m_szError.ToLower().IndexOf("a connection that was expected to be kept alive was closed by the server") > -1)
                {
                    objRet.m_bServerBreakConnection = true;
                }

                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send. Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host") > -1)
                {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }

                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send. Authentication failed because the remote party has closed the transport stream") > -1)
                {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }

                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a receive. The client and server cannot communicate, because they do not possess a common algorithm") > -1)
                {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }



                // A time-out can also be recognised by the cancelled-task check below, so either
                // wording sets the flag.
                if (objRet.m_szError.IndexOf("The operation has timed out") > -1)
                {
                    objRet.m_bTimeOut = true;
                }

                // HttpClient ends a call that runs past its Timeout as a cancelled task, one that
                // AbortRequests has not cancelled through the call's token.
                if (objRet.m_szError.IndexOf("A task was canceled") > -1 && m_objCancelToken != null && !m_objCancelToken.IsCancellationRequested)
                {
                    objRet.m_bTimeOut = true;
                }

                if (objRet.m_szError.IndexOf("Could not establish trust relationship for the SSL/TLS secure channel") > -1)
                {
                    objRet.m_bSSLError = true;
                    cHttpsCerts.HandleCert();
                }

                if (objRet.m_szError.IndexOf("Unsupported Media Type") > -1)
                {
                    objRet.m_bUnsupportedContentType = true;
                }
            }
        }

        /// <summary>
        /// Copies every response header and content header into m_objResponseHeaders, joining
        /// multiple values with ", ". From Content-Type, it takes the charset parameter into
        /// m_szResponseContent: "text/html; charset=utf-8" gives "utf-8". The name must be exactly
        /// lower-case "charset" to match. With no headers at all, m_objResponseHeaders stays null.
        /// </summary>
        private void HandleResponseHeaders(HttpResponseMessage resp, ref cWebRequestResult objRet)
        {
            objRet.m_szResponseContent = String.Empty;

            if (resp != null)
            {
                if (resp.Headers != null)
                {
                    // Content-Type and the other body headers are held on the content, apart
                    // from the response's own headers.
                    foreach (var objItem in resp.Headers.Concat(resp.Content.Headers))
                    {
                        String szKey = objItem.Key;

                        if (objRet.m_objResponseHeaders == null)
                        {
                            objRet.m_objResponseHeaders = new cHeaderInfo();
                        }

                        String szVar = String.Join(", ", objItem.Value);

                        objRet.m_objResponseHeaders.AddHeader(szKey, szVar);

                        if (szKey == "Content-Type")
                        {
                            String[] arrText = szVar.Split(';');
                            if (arrText != null)
                            {
                                foreach (var szText in arrText)
                                {
                                    String[] arrVars = Strings.Trim(szText).Split('=');
                                    if (arrVars != null)
                                    {
                                        if (arrVars.Length == 2)
                                        {
                                            if (arrVars[0] == "charset")
                                            {
                                                objRet.m_szResponseContent = arrVars[1];
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plain GET. szContent is only recorded for replay and sends no body. A 302 whose Location
        /// is saved is followed by calling this method again with the same headers, up to 50 in a
        /// row, and that call's result replaces this one.
        /// </summary>
        public cWebRequestResult DoGETRequest(String sURL, cHeaderInfo objHeaderInfo, String szContent, String szAccept)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            DateTime dtStartTime = DateTime.Now;

            objRet.m_szError = String.Empty;
            objRet.m_szData = String.Empty;

            objRet.m_objHeaders = objHeaderInfo;

            objRet.RedirectUrl = "";

            objRet.m_szMethodUsed = "GET";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = String.Empty;

            // The content type is recorded for replay only; a GET here never has a body to
            // describe.
            objRet.m_szContentTypeUsed = szContent;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContent, objHeaderInfo, null, "GET", ref objRet);

            m_objCancelToken = new CancellationTokenSource();

            // The same blocking-wait and error path as DoPostRequest, with no body sent.
            var objAPIRequest = m_objWebRequest.GetAsync(sURL, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            // This runs after CloseWebRequest, so the recursive call builds its own client in the
            // now-empty fields. A relative Location is taken against sURL.
            if (objRet.m_iStatusCode == HttpStatusCode.Found)
            {
                // The try/finally keeps the counter counting only the current chain. With three
                // 302s in a row, it reads 1, 2 and 3 during the nested calls and is back to 0 once
                // they return or throw.
                if (objRet.RedirectUrl.Length > 0 && m_iRedirectsFollowed < 50)
                {
                    m_iRedirectsFollowed++;
                    try
                    {
                        // A relative Location such as a bare path is resolved against sURL's
                        // scheme and host. The nested call's result, including any error, replaces
                        // this one.
                        objRet = DoGETRequest(new Uri(new Uri(sURL), objRet.RedirectUrl).ToString(), objHeaderInfo, szContent, szAccept);
                    }
                    finally
                    {
                        m_iRedirectsFollowed--;
                    }
                }
            }

            return objRet;
        }

        /// <summary>
        /// Same steps as DoGETRequest but uses DELETE and never follows redirects.
        /// </summary>
        public cWebRequestResult DoDELETERequest(String sURL, cHeaderInfo objHeaderInfo, String szContent, String szAccept)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            DateTime dtStartTime = DateTime.Now;

            objRet.m_szError = String.Empty;
            objRet.m_szData = String.Empty;

            objRet.m_objHeaders = objHeaderInfo;

            objRet.m_szMethodUsed = "DELETE";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = String.Empty;

            objRet.m_szContentTypeUsed = szContent;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContent, objHeaderInfo, null, "DELETE", ref objRet);

            m_objCancelToken = new CancellationTokenSource();

            var objAPIRequest = m_objWebRequest.DeleteAsync(sURL, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;
        }



        /// <summary>
        /// Seconds since dtStartTime, rounded to 2 places: 1.23456 becomes 1.23.
        /// </summary>
        private double GetDuration(DateTime dtStartTime)
        {
            return System.Math.Round((DateTime.Now - dtStartTime).TotalSeconds, 2);
        }


        /// <summary>
        /// Downloads sURL and decodes the bytes as an image. A failed GET copies the error text and
        /// the time-out flag. A success with no bytes is reported as "No Data". Bytes that do not
        /// decode as an image give a null image with no error set.
        /// </summary>
        public cGetImageResult GetImage(String sURL)
        {
            cGetImageResult objRes = new cGetImageResult();
            cWebRequestResult objRet;

            objRet = DoGETRequest(sURL, null, String.Empty, String.Empty);

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError)
            {
                objRes.m_bError = true;
                objRes.m_bTimeOut = objRet.m_bTimeOut;
                objRes.m_szError = objRet.m_szError;
            }
            else
            {
                if (objRet.m_arrBytes != null)
                {
                    MemoryStream ms = null;

                    try
                    {
                        ms = new MemoryStream();
                        ms.Write(objRet.m_arrBytes, 0, objRet.m_arrBytes.Length);
                    }
                    catch (Exception)
                    {
                        ms = null;
                    }

                    if (ms != null)
                    {
                        try
                        {
                            objRes.m_objImage = new Bitmap(ms);
                        }
                        catch (Exception)
                        {
                            objRes.m_objImage = null;
                        }
                    }
                    else
                    {
                        objRes.m_objImage = null;
                    }

                    // A Bitmap reads from its stream for as long as it lives, so ms is only
                    // closed when no image was made from it.
                    if (objRes.m_objImage == null)
                        CloseMemoryStream(ref ms);
                }
                else
                {
                    objRes.m_bError = true;
                    objRes.m_szError = "No Data";
                }
            }

            return objRes;
        }

        /// <summary>
        /// Cancels only the call this instance is running at that moment. cMultiWebRequest.Abort
        /// calls it from another thread while the request method is blocked in Wait; that Wait then
        /// throws, and the cancellation is recorded as an error.
        /// </summary>
        public void AbortRequests()
        {
            if (m_objWebRequest != null)
            {
                try
                {
                    m_objWebRequest.CancelPendingRequests();
                    // The call's own token is cancelled too, so SetErrorVars does not take this
                    // for a time-out.
                    if (m_objCancelToken != null)
                        m_objCancelToken.Cancel();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Posts postData form-encoded and parses the reply into m_objXML, writing it to the
        /// console. A transport failure leaves m_objXML null, so nothing is printed. m_dSeconds is
        /// not set on this path.
        /// </summary>
        public cWebRequestResult SendSOAPAction(String szURL, String postData)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = String.Empty;
            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);

            // The content type passed in is only a setting for InitWebRequest; the body's own
            // Content-Type is set on byteContent below.
            InitWebRequest(szURL, String.Empty, "application/x-www-form-urlencoded", null, byteArray, "POST", ref objRet);

            ByteArrayContent byteContent = new ByteArrayContent(byteArray);

            byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

            m_objCancelToken = new CancellationTokenSource();

            var objAPIRequest = m_objWebRequest.PostAsync(szURL, byteContent, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception objE)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = objE.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                HandleResponseStream(ref objResp, ref objRet);

                objRet.m_objXML = new XmlDocument();
                try
                {
                    // An HTTP error status keeps the error text HandleResponseStream set.
                    if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
                        objRet.m_objXML.LoadXml(objRet.m_szData);
                }
                catch (Exception Ex)
                {
                    // The prefixed message replaces any earlier text, so SetErrorVars only sees
                    // the XML parse error.
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = "(#5) XML Load Error - " + Ex.Message;
                }
            }

            if (objRet.m_objXML != null)
            {
                Console.WriteLine(objRet.m_objXML.InnerXml);
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();


            return objRet;
        }

        /// <summary>
        /// Returns the InnerText of the last element with that tag name in document order. With no
        /// such element, it returns an empty string.
        /// </summary>
        public String GetXMLValue(XmlDocument objDoc, String szNode)
        {
            String szValue = String.Empty;

            XmlNodeList objNodes = objDoc.GetElementsByTagName(szNode);
            if (objNodes != null)
            {
                for (int i = 0; i < objNodes.Count; i++)
                {
                    szValue = objNodes.Item(i).InnerText;
                }
            }

            return szValue;
        }

        /// <summary>
        /// Posts szDataToPost as UTF-8 XML. A SOAPAction header is added only when SOAPAction is
        /// not empty, and SOAPAction must not be null because its Length is read.
        /// </summary>
        public cWebRequestResult GetSoapData(String sURL, String SOAPAction, String szDataToPost)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(szDataToPost);

            DateTime dtStartTime = DateTime.Now;

            objRet.m_szData = String.Empty;
            objRet.m_szError = String.Empty;

            cHeaderInfo objHeader = null;

            if (SOAPAction.Length > 0)
            {
                objHeader = new cHeaderInfo();
                objHeader.AddHeader("SOAPAction", SOAPAction);
            }

            InitWebRequest(sURL, String.Empty, "text/xml; charset=utf-8", objHeader, byteArray, "POST", ref objRet);

            ByteArrayContent byteContent = new ByteArrayContent(byteArray);

            // Parse is used here because the value carries a charset parameter, which the
            // MediaTypeHeaderValue constructor would reject.
            byteContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");


            m_objCancelToken = new CancellationTokenSource();

            var objAPIRequest = m_objWebRequest.PostAsync(sURL, byteContent, m_objCancelToken.Token);

            if (!objAPIRequest.IsCanceled)
            {
                try
                {
                    objAPIRequest.Wait();
                }
                catch (Exception Ex)
                {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = Ex.Message;
                }
            }
            else
            {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Request Canceled";

            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError)
            {
                HttpResponseMessage objResp = objAPIRequest.Result;

                objRet.m_dSeconds = GetDuration(dtStartTime);

                HandleResponseStream(ref objResp, ref objRet);
            }
            // Set again after the response, so failed calls also get a duration. This value
            // replaces the one taken before the body was read.
            objRet.m_dSeconds = GetDuration(dtStartTime);

            if (objRet.m_szError != null)
            {
                if (objRet.m_szError.Length > 0)
                {
                    // Trims an HTML error to the text of its <BODY>; only the upper-case tag is
                    // matched. The position is taken again once the line breaks are gone, and
                    // 1-based position iPos+7 is the first character after the 6-character
                    // "<BODY>". The kept text runs up to "</BODY>".
                    int iPos = objRet.m_szError.IndexOf("<BODY>");
                    if (iPos > -1)
                    {
                        objRet.m_szError = objRet.m_szError.Replace("\n", "");
                        objRet.m_szError = objRet.m_szError.Replace("\r", "");
                        iPos = objRet.m_szError.IndexOf("<BODY>");

                        String szLeft = Strings.Mid(objRet.m_szError, iPos + 7);
                        iPos = szLeft.IndexOf("</BODY>");
                        objRet.m_szError = Strings.Mid(szLeft, 1, iPos);
                    }
                }
            }

            SetErrorVars(ref objRet);

            CloseWebRequest();

            return objRet;
        }

        /// <summary>
        /// Appends the first lBytesToAdd bytes of arrToAdd to arrMain, or the whole array when the
        /// count is 0. Each call resizes arrMain. If arrMain holds 6144 bytes and 100 are added, it
        /// grows to 6244, with the new bytes copied starting at index 6144.
        /// </summary>
        private void AddToArray(byte[] arrToAdd, ref byte[] arrMain, long lBytesToAdd)
        {
            long lLocation = 0;

            if (arrToAdd != null)
            {
                if (lBytesToAdd == 0)
                {
                    lBytesToAdd = arrToAdd.Length;
                }

                if (lBytesToAdd > 0)
                {
                    if (arrMain != null)
                    {
                        lLocation = arrMain.Length;
                        Array.Resize(ref arrMain, (int)(lLocation + lBytesToAdd));
                    }
                    else
                    {
                        arrMain = new byte[(int)lBytesToAdd];
                    }

                    Array.Copy(arrToAdd, 0, arrMain, lLocation, lBytesToAdd);
                }
            }
        }

        /// <summary>
        /// Builds a SOAP envelope line by line and posts it through its own cWebRequest, created
        /// with the app path and version string given to the constructor. DoSoapRequest returns an
        /// error for a failed call, an empty reply, or a reply that is not valid XML.
        /// </summary>
        public class cSoapRequest
        {
            private int m_iTimeoutSeconds;
            private String m_szURL;
            private String m_szAppPath;

            private String m_szSOAPAction;

            private cWebRequest m_objRequest;

            private ArrayList m_arrSoapXMLLines = new ArrayList();

            private String m_szVersionString = String.Empty;

            public void AddSoapXMLLine(String szLine)
            {
                // Lines are stored in order and joined with no separator, so "<a>" followed by
                // "</a>" becomes "<a></a>".
                m_arrSoapXMLLines.Add(szLine);
            }

            public cSoapResult DoSoapRequest()
            {
                cSoapResult objRet = new cSoapResult();

                // Set before every request. The client reads it when it is built, and MinTimeout
                // still applies to it.
                m_objRequest.TimeOutSeconds = m_iTimeoutSeconds;

                cWebRequestResult objXMLRet;
                String szXML = String.Empty;

                foreach (String szLine in m_arrSoapXMLLines)
                {
                    szXML = szXML + szLine;
                }

                objXMLRet = m_objRequest.GetSoapData(m_szURL, m_szSOAPAction, szXML);

                if (objXMLRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError)
                {
                    objRet.m_bError = true;
                    objRet.m_szError = objXMLRet.m_szError;
                }
                else
                {
                    if (objXMLRet.m_szData != null)
                    {
                        if (objXMLRet.m_szData.Length > 0)
                        {
                            try
                            {
                                objRet.m_XMLDoc = new XmlDocument();
                                objRet.m_XMLDoc.LoadXml(objXMLRet.m_szData);
                            }
                            catch (Exception)
                            {
                                objRet.m_bError = true;
                                objRet.m_szError = "Failed To Load XML";
                            }
                        }
                        else
                        {
                            objRet.m_bError = true;
                            objRet.m_szError = "No Data";
                        }
                    }
                    else
                    {
                        objRet.m_bError = true;
                        objRet.m_szError = "No Data";
                    }
                }

                return objRet;
            }

            public cSoapRequest(String szAppPath, int iTimeOutSeconds, String szURL, String szSOAPAction, String szVersionString)
            {
                m_iTimeoutSeconds = iTimeOutSeconds;
                m_szURL = szURL;
                m_szAppPath = szAppPath;

                m_szSOAPAction = szSOAPAction;

                m_szVersionString = szVersionString;

                m_objRequest = new cWebRequest(m_szAppPath, m_szVersionString);
            }

            public class cSoapResult
            {
                public bool m_bError;
                public String m_szError;
                public XmlDocument m_XMLDoc;
            }
        }

        /// <summary>
        /// One keyed background request, run on its own thread with its own cWebRequest. Its public
        /// fields are filled in by AddThreadRequest before Start. m_bComplete becomes true when the
        /// call ends, even if it threw, in which case m_objResult stays null.
        /// </summary>
        public class cMultiWebRequest
        {
            private int m_iWebCallTimeout = 0;
            private cWebRequest m_objWebRequest;

            public String m_szURL = null;
            public String m_szKey = null;
            public String m_szPostData = "";
            public String m_szType = "";
            public cHeaderInfo m_objHeaderInfo = null;
            public String m_szContent = null;
            public String m_szAccept = null;
            public cWebRequestResult m_objResult = null;
            public Boolean m_bComplete = false;

            public Thread m_objThread = null;

            private String m_szAppPath = String.Empty;
            private string m_szVersionString = String.Empty;

            /// <summary>
            /// Aborts the current HTTP call first, then interrupts the thread and forgets it.
            /// Afterwards ThreadStarted reads false. If m_bComplete is still false, a later Start
            /// would create a new thread.
            /// </summary>
            public void Abort()
            {
                try
                {
                    if (m_objWebRequest != null)
                    {
                        m_objWebRequest.AbortRequests();
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (m_objThread != null)
                    {
                        m_objThread.Interrupt();
                    }
                }
                catch (Exception)
                {
                }

                m_objThread = null;
            }

            /// <summary>
            /// Stays true after the request finishes. Only Abort sets it back to false.
            /// </summary>
            public Boolean ThreadStarted
            {
                get
                {
                    return m_objThread != null;
                }
            }

            /// <summary>
            /// Stores the settings every time it is called, but starts a thread only once. A second
            /// call while a thread is held just updates the stored values.
            /// </summary>
            public void Start(int iWebCallTimeout, String szAppPath, String szVersionString)
            {
                m_iWebCallTimeout = iWebCallTimeout;
                m_szAppPath = szAppPath;
                m_szVersionString = szVersionString;

                if (m_objThread == null)
                {
                    m_objThread = new Thread(DoWork);
                    m_objThread.Start();
                }
            }

            /// <summary>
            /// "POST" selects DoPostRequest, and any other type runs a GET. A timeout of 0 or less
            /// leaves the new cWebRequest at its defaults.
            /// </summary>
            private void DoWork()
            {
                try
                {
                    m_bComplete = false;

                    m_objWebRequest = new cWebRequest(m_szAppPath, m_szVersionString);

                    if (m_iWebCallTimeout > 0)
                    {
                        m_objWebRequest.TimeOutSeconds = m_iWebCallTimeout;
                    }

                    if (m_szType == "POST")
                    {
                        m_objResult = m_objWebRequest.DoPostRequest(m_szURL, m_objHeaderInfo, m_szPostData, m_szContent, m_szAccept);
                    }
                    else
                    {
                        m_objResult = m_objWebRequest.DoGETRequest(m_szURL, m_objHeaderInfo, m_szContent, m_szAccept);
                    }

                    m_bComplete = true;
                }
                catch (Exception)
                {
                    m_bComplete = true;
                }
            }
        }

        /// <summary>
        /// m_eErrorCode defaults to eNoError. Only a failed GET in GetDirections changes it.
        /// </summary>
        public class cGetDirectionsResult
        {
            public enum eNumErrorCodes
            {
                eNoError = 0,
                eError = 1
            }

            public eNumErrorCodes m_eErrorCode;
            private String m_szError = null;

            public cDirectionResult[] m_arrDirections = null;

            public double m_dTotalMeters = 0;
            public double m_dTotalSeconds = 0;

            private String m_szStatus = null;

            public class cDirectionResult
            {
                public String m_szHTMLInstructions = null;
                public String[] m_szInstructions = null;

                public double m_dMeters = 0;
                public String m_szTravelMode = null;
                public double m_dDurationSeconds = 0;
                public String m_szManeuver = null;

                /// <summary>
                /// Meters times 0.000621371, rounded to one decimal: 1609 becomes 0.9998, which is
                /// reported as 1.0.
                /// </summary>
                public double Miles
                {
                    get
                    {
                        return System.Math.Round(m_dMeters * 0.000621371, 1);
                    }
                }

                /// <summary>
                /// Seconds times 0.0166667, rounded to one decimal: 90 becomes 1.500003, which is
                /// reported as 1.5.
                /// </summary>
                public double Mins
                {
                    get
                    {
                        return System.Math.Round(m_dDurationSeconds * 0.0166667, 1);
                    }
                }
            }

            /// <summary>
            /// Appends one step and fills in m_szInstructions. It removes &lt;b&gt;, &lt;/b&gt; and
            /// &lt;/div&gt;, turns &amp;amp; into &amp;, and replaces the first "&lt;div ...&gt;"
            /// tag text (and any identical copies) with char 3 before splitting on it. "Turn
            /// &lt;b&gt;left&lt;/b&gt;&lt;div x&gt;Go on&lt;/div&gt;" gives two parts, "Turn left"
            /// and "Go on". m_szHTMLInstructions must not be null.
            /// </summary>
            public void AddDirection(cDirectionResult objDirection)
            {
                int iLoc = 0;
                if (m_arrDirections == null)
                {
                    iLoc = 0;
                }
                else
                {
                    iLoc = m_arrDirections.Length;
                }

                if (iLoc == 0)
                {
                    m_arrDirections = new cDirectionResult[iLoc + 1];
                }
                else
                {
                    Array.Resize(ref m_arrDirections, iLoc + 1);
                }

                String szNew = objDirection.m_szHTMLInstructions;

                szNew = szNew.Replace("<b>", "");
                szNew = szNew.Replace("</b>", "");
                szNew = szNew.Replace("</div>", "");
                szNew = szNew.Replace("&amp;", "&");

                int iPos = szNew.IndexOf("<div");
                if (iPos > -1)
                {
                    String szCode = String.Empty;

                    int i;
                    char c;

                    // Copies characters from "<div" up to and including the first ">", so the
                    // whole opening tag, with its attributes, is replaced.
                    for (i = iPos; i <= szNew.Length - 1; i++)
                    {
                        c = szNew[i];
                        szCode = szCode + c;
                        if (c == '>')
                        {
                            break;
                        }
                    }

                    if (szCode.Length > 0)
                    {
                        szNew = szNew.Replace(szCode, Conversions.ToString((char)3));
                    }
                }

                objDirection.m_szInstructions = szNew.Split((char)3);

                m_arrDirections[iLoc] = objDirection;
            }

            public string ErrorMessage
            {
                get
                {
                    if (m_szError == null)
                    {
                        return String.Empty;
                    }
                    else
                    {
                        return m_szError;
                    }
                }
                set
                {
                    m_szError = value;
                }
            }

            public string Status
            {
                get
                {
                    if (m_szStatus == null)
                    {
                        return String.Empty;
                    }
                    else
                    {
                        return m_szStatus;
                    }
                }
                set
                {
                    m_szStatus = value;
                }
            }

            public double TotalMiles
            {
                get
                {
                    return System.Math.Round(m_dTotalMeters * 0.000621371, 1);
                }
            }

            public double TotalMins
            {
                get
                {
                    return System.Math.Round(m_dTotalSeconds * 0.0166667, 1);
                }
            }
        }

        /// <summary>
        /// Shared outcome of every request method. The *Used fields record what was sent, for
        /// SaveFailedRequest. The Boolean flags are set by SetErrorVars. m_eErrorCode defaults to
        /// eNoError, so only an explicit assignment marks a failure.
        /// </summary>
        public class cWebRequestResult
        {

            public String m_szError = String.Empty;

            public enum eNumErrorCodes
            {
                eNoError = 0,
                eError = 1
            }

            public XmlDocument m_objXML;
            public eNumErrorCodes m_eErrorCode;
            public enum eStatus
            {
                eOK = 0,
                eFileNotFound = 1,
                eFailedToDeleteLocalFile = 3,
                eFailedToDownLoadAllBytes = 4
            }
            public String m_szData = String.Empty;

            public Boolean m_bWebException = false;
            /// <summary>
            /// Raw body bytes. Null when the response had no Content-Type, no body, or a read
            /// failed partway.
            /// </summary>
            public Byte[] m_arrBytes = null;
            public Boolean m_bHeadersOK;

            public double m_dSeconds;

            /// <summary>
            /// Stays at its default of 0 until a response arrives, so a transport failure leaves it
            /// at 0.
            /// </summary>
            public HttpStatusCode m_iStatusCode;

            public Boolean m_bConnectError;
            public Boolean m_bTimeOut;
            public Boolean m_bSSLError;

            public Boolean m_bTLSError;

            public Boolean TLSorSSLError
            {
                get
                {
                    if (m_bTLSError)
                        return true;

                    if (m_bSSLError)
                        return true;

                    return false;
                }
            }

            public Boolean m_bServerBreakConnection;

            public Boolean m_bUnsupportedContentType;

            public cHeaderInfo m_objHeaders;
            public cHeaderInfo m_objResponseHeaders;
            /// <summary>
            /// Set only for a 302 whose Location header is present. DoGETRequest clears it to ""
            /// before each call.
            /// </summary>
            public String RedirectUrl { get; set; } = String.Empty;

            /// <summary>
            /// Charset taken from the response's Content-Type by HandleResponseHeaders, or empty if
            /// there is none.
            /// </summary>
            public String m_szResponseContent = String.Empty;
            public String m_szMethodUsed = String.Empty;
            public String m_szURLUsed = String.Empty;
            public String m_szDataToPostUsed = String.Empty;
            public String m_szContentTypeUsed = String.Empty;
            public String m_szAccecptUsed = String.Empty;
        }

        public class cGetImageResult
        {
            public String m_szError = String.Empty;
            public Boolean m_bError;
            public Boolean m_bTimeOut;
            public System.Drawing.Image m_objImage;

            public double m_dSeconds;

            public HttpStatusCode m_iStatusCode;
        }

        public class cGetOauthAccessTokenResult
        {
            public bool m_bError;
            public string m_szError;
            public string m_szToken;
            public DateTime m_dtExpireDate;
            public string m_szData;
        }

        /// <summary>
        /// Filled in by GetFiles from one listing row. m_dtDateTime is DateTime's default value
        /// when the row's date or time does not parse.
        /// </summary>
        public class cFileInfo
        {
            public string m_szFileName;
            public long m_lSize;
            public DateTime m_dtDateTime;
        }

        public class cGetFilesResult
        {
            public String m_szError = String.Empty;
            public bool m_bError;
            public cFileInfo[] m_arrFiles;
        }

        /// <summary>
        /// Ordered list of name/value pairs in which duplicate names are allowed. It carries
        /// request headers into InitHeaders, captures response headers, and is rebuilt from HEADER
        /// lines in replay records.
        /// </summary>
        public class cHeaderInfo
        {
            public class cHeaderInfoRec
            {
                private String m_szName;

                private String m_szVal;

                /// <summary>
                /// Null reads as empty, so a header with no value is written out and sent as an
                /// empty string.
                /// </summary>
                public String HeaderValue
                {
                    get
                    {
                        if (m_szVal == null)
                        {
                            return String.Empty;
                        }
                        else
                        {
                            return m_szVal;
                        }
                    }
                }

                public String HeaderName
                {
                    get
                    {
                        if (m_szName == null)
                        {
                            return String.Empty;
                        }
                        else
                        {
                            return m_szName;
                        }
                    }
                }

                public cHeaderInfoRec(String szName, String szVal)
                {
                    m_szName = szName;
                    m_szVal = szVal;
                }
            }

            public ArrayList m_arrHeaders = new ArrayList();
            public void ClearHeaders()
            {
                m_arrHeaders.Clear();
            }

            public void AddHeader(String szName, String szVal)
            {
                m_arrHeaders.Add(new cHeaderInfoRec(szName, szVal));
            }

            /// <summary>
            /// Case-insensitive match that returns the first record with that name, or null when
            /// none matches.
            /// </summary>
            public cHeaderInfoRec GetHeader(String szName)
            {
                if (m_arrHeaders != null)
                {
                    foreach (cHeaderInfoRec objRec in m_arrHeaders)
                    {
                        if (objRec.HeaderName.ToLower() == szName.ToLower())
                        {
                            return objRec;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Adds each record to the client's DefaultRequestHeaders, where the client validates
            /// it. A header the client refuses, such as Content-Type, which belongs on the body, is
            /// skipped and makes the return value false; the other headers are still added.
            /// </summary>
            public Boolean InitHeaders(ref HttpClient objReq)
            {
                Boolean bRet = true;

                if (objReq != null)
                {
                    if (m_arrHeaders.Count > 0)
                    {
                        foreach (cHeaderInfoRec objHeader in m_arrHeaders)
                        {
                            if (objHeader != null)
                            {
                                try
                                {
                                    objReq.DefaultRequestHeaders.Add(objHeader.HeaderName, objHeader.HeaderValue);
                                }
                                catch (Exception)
                                {
                                    bRet = false;
                                }
                            }
                        }
                    }
                }
                return bRet;
            }
        }
    }
}
