/*
 * Checks GetFile, which saves a download into a folder, and GetFiles, which reads an HTML
 * directory listing into names, sizes and times. Each test uses its own temporary folder, which
 * Dispose removes.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using static EposWebComms.Tests.LocalServer;
using Result = EposWebComms.cWebRequest.cWebRequestResult;

namespace EposWebComms.Tests
{
    public class FileTests : IDisposable
    {
        private readonly string m_szDir = Path.Combine(Path.GetTempPath(), "epos-" + Guid.NewGuid().ToString("N"));

        public FileTests()
        {
            Directory.CreateDirectory(m_szDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_szDir, true);
        }

        [Fact]
        public void GetFileSavesUnderServerOrGivenName()
        {
            // The server echoes the requested path, so the saved text shows which URL was built.
            using (var server = new LocalServer(ctx => Reply(ctx, 200, "application/octet-stream", "contents of " + ctx.Request.Url.AbsolutePath)))
            {
                var objReq = new cWebRequest("", "");

                Result objRet = objReq.GetFile(server.Url + "files", "report.txt", m_szDir, null, "");
                // With or without a trailing slash on the base URL, the request goes to
                // /files/report.txt; an empty last argument keeps the given name, and "copy.txt"
                // saves under that name instead.
                Result objNamed = objReq.GetFile(server.Url + "files/", "report.txt", m_szDir, null, "copy.txt");

                Assert.Equal(Result.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(Result.eNumErrorCodes.eNoError, objNamed.m_eErrorCode);
                Assert.Equal("contents of /files/report.txt", File.ReadAllText(Path.Combine(m_szDir, "report.txt")));
                Assert.Equal("contents of /files/report.txt", File.ReadAllText(Path.Combine(m_szDir, "copy.txt")));
            }
        }

        [Fact]
        public void GetFileLeavesNoFileOnHttpErrorOrUnreachableServer()
        {
            string szUrl;
            using (var server = new LocalServer(ctx => Reply(ctx, 404, "text/html", "<html><body>Not here</body></html>")))
            {
                szUrl = server.Url;
                Result objRet = new cWebRequest("", "").GetFile(szUrl, "gone.txt", m_szDir, null, "");

                Assert.Equal(Result.eNumErrorCodes.eError, objRet.m_eErrorCode);
                // For an HTTP error the error text is the status description, not the HTML body.
                Assert.Equal("Not Found", objRet.m_szError);
            }

            // The server is disposed by now, so nothing listens at szUrl, and neither failure may
            // leave a file in the folder.
            Result objDown = new cWebRequest("", "").GetFile(szUrl, "down.txt", m_szDir, null, "");

            Assert.Equal(Result.eNumErrorCodes.eError, objDown.m_eErrorCode);
            Assert.Empty(Directory.GetFiles(m_szDir));
        }

        [Fact]
        public void GetFilesReadsAnIisListing()
        {
            // The listing mixes a parent link, a <dir> row and a row with no anchor, none of which
            // may be counted, with two file rows.
            var objListing = new StringBuilder("<html><head><title>files</title></head><body><pre><A HREF=\"/\">[To Parent Directory]</A><br><br>");
            objListing.Append(" 3/15/2024  2:05 PM        &lt;dir&gt; <A HREF=\"/files/sub/\">sub</A><br>\r\n");
            objListing.Append(" 3/15/2024  2:05 PM         1234 <A HREF=\"/files/report.txt\">report.txt</A><br>\r\n");
            objListing.Append("12/01/2023 11:30 AM           99 <B>no anchor</B><br>\r\n");
            objListing.Append(" 1/02/2024 12:10 AM       567890 <A HREF=\"/files/menu.xml\">menu.xml</A><br></pre></body></html>");
            // Only /files/ answers 200, so GetFiles on broken/ gets a 500 and must set m_bError.
            using (var server = new LocalServer(ctx => Reply(ctx, ctx.Request.Url.AbsolutePath == "/files/" ? 200 : 500, "text/html", objListing.ToString())))
            {
                var objReq = new cWebRequest("", "");

                cWebRequest.cGetFilesResult objRes = objReq.GetFiles(server.Url + "files/");
                cWebRequest.cGetFilesResult objFailed = objReq.GetFiles(server.Url + "broken/");

                Assert.False(objRes.m_bError);
                Assert.Equal(2, objRes.m_arrFiles.Length);
                Assert.Equal("report.txt", objRes.m_arrFiles[0].m_szFileName);
                Assert.Equal(1234, objRes.m_arrFiles[0].m_lSize);
                Assert.Equal(new DateTime(2024, 3, 15, 14, 5, 0), objRes.m_arrFiles[0].m_dtDateTime);
                Assert.Equal("menu.xml", objRes.m_arrFiles[1].m_szFileName);
                Assert.Equal(567890, objRes.m_arrFiles[1].m_lSize);
                // A 12:10 AM time must read as hour 0, while the 2:05 PM one above reads as hour
                // 14.
                Assert.Equal(new DateTime(2024, 1, 2, 0, 10, 0), objRes.m_arrFiles[1].m_dtDateTime);
                Assert.True(objFailed.m_bError);
            }
        }
    }
}
