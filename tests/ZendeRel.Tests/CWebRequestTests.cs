/*
 * Exercises CWebRequest end to end against an in-process TestServer. The server is built from a
 * function that maps the raw request text to response bytes, and it exposes its Url, the last
 * request text and a signal that the client closed the connection. Each test initializes a fresh
 * request, sets options and starts it synchronously or asynchronously. It then checks the result
 * properties, the raised events or the exact text the server received. Error tests check the step
 * marker at the front of the description to pin where Start or ReadCallBack failed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace ZendeRel.Tests
{
  public class CWebRequestTests
  {
    /// <summary>
    /// Method and Timeout are only stored until Start, so setting them after Initialize is fine.
    /// The 5000 ms default bounds every synchronous Start.
    /// </summary>
    private static CWebRequest NewRequest(string strURL, string strMethod = "GET", int iTimeout = 5000)
    {
      CWebRequest oReq = new CWebRequest();
      oReq.Initialize(strURL);
      oReq.Method = strMethod;
      oReq.Timeout = iTimeout;
      return oReq;
    }

    /// <summary>
    /// Ignores the request; the header and body are what the success tests look for.
    /// </summary>
    private static byte[] Ok(string request)
    {
      return TestServer.Response("200 OK", "X-Test: yes\r\n", "hello");
    }

    [Fact]
    public void SyncRequestFillsTheResponseAndRaisesOnResponseFinished()
    {
      using (TestServer server = new TestServer(Ok))
      {
        CWebRequest oReq = NewRequest(server.Url + "/a.txt");
        string strFinished = null;
        oReq.OnResponseFinished += (strResponseURL, dicHeaders, strResponseText) => strFinished = strResponseURL + " " + dicHeaders["X-Test"] + " " + strResponseText;
        oReq.Start(false);
        Assert.Equal(200, oReq.StatusCode);
        Assert.Equal(server.Url + "/a.txt", oReq.ResponseURL);
        // ReadCallBack rebuilds the body line by line, so a body without a trailing newline gains
        // one.
        Assert.Equal("hello" + Environment.NewLine, oReq.ResponseText);
        Assert.Equal("yes", oReq.ResponseHeaders["X-Test"]);
        Assert.Equal(server.Url + "/a.txt yes hello" + Environment.NewLine, strFinished);
      }
    }

    [Fact]
    public void PostDataIsSentAsUtf8WithItsLengthAndContentType()
    {
      using (TestServer server = new TestServer(Ok))
      {
        CWebRequest oReq = NewRequest(server.Url + "/form", "POST");
        oReq.PostData = "name=한글";
        oReq.ContentType = "application/x-www-form-urlencoded";
        oReq.Start(false);
        Assert.StartsWith("POST /form HTTP/1.1\r\n", server.LastRequest);
        Assert.Contains("Content-Type: application/x-www-form-urlencoded\r\n", server.LastRequest);
        // name= is 5 bytes and the two Hangul characters take 3 UTF-8 bytes each, giving 11 rather
        // than the 7 characters.
        Assert.Contains("Content-Length: 11\r\n", server.LastRequest);
        Assert.EndsWith("\r\n\r\nname=한글", server.LastRequest);
      }
    }

    [Fact]
    public void HeadersUserAgentRefererAndAcceptReachTheServer()
    {
      using (TestServer server = new TestServer(Ok))
      {
        CWebRequest oReq = NewRequest(server.Url + "/");
        oReq.AddHeader("X-Custom", "abc");
        oReq.UserAgent = "ZendeRel-Test";
        oReq.Referer = "http://127.0.0.1/from";
        oReq.Accept = "text/plain";
        oReq.Start(false);
        Assert.Contains("X-Custom: abc\r\n", server.LastRequest);
        Assert.Contains("User-Agent: ZendeRel-Test\r\n", server.LastRequest);
        Assert.Contains("Referer: http://127.0.0.1/from\r\n", server.LastRequest);
        Assert.Contains("Accept: text/plain\r\n", server.LastRequest);
      }
    }

    [Fact]
    public void AsyncStartReturnsAtOnceAndRaisesOnResponseFinishedLater()
    {
      // The 500 ms server delay ensures the event cannot have fired before Start returns.
      using (TestServer server = new TestServer(request => { Thread.Sleep(500); return Ok(request); }))
      {
        CWebRequest oReq = NewRequest(server.Url + "/slow");
        ManualResetEventSlim finished = new ManualResetEventSlim();
        string strText = null;
        oReq.OnResponseFinished += (strResponseURL, dicHeaders, strResponseText) => { strText = strResponseText; finished.Set(); };
        oReq.Start(true);
        Assert.False(finished.IsSet);
        Assert.True(finished.Wait(5000));
        Assert.Equal("hello" + Environment.NewLine, strText);
      }
    }

    [Fact]
    public void HttpErrorStatusRaisesOnErrorAndSyncStartThrows()
    {
      using (TestServer server = new TestServer(request => TestServer.Response("404 Not Found", "", "missing")))
      {
        CWebRequest oReq = NewRequest(server.Url + "/missing");
        int iNumber = 0;
        string strError = null;
        oReq.OnError += (ErrorNumber, ErrorDescription) => { iNumber = ErrorNumber; strError = ErrorDescription; };
        // A 404 throws inside EndGetResponse, so ReadCallBack reports marker 120 and raises
        // OnError. Synchronous Start then sees the error number and throws with the same text.
        Exception ex = Assert.ThrowsAny<Exception>(() => oReq.Start(false));
        Assert.NotEqual(0, iNumber);
        Assert.StartsWith("CWebRequest.ReadCallBack: 120행. ", strError);
        Assert.Contains("404", strError);
        Assert.Equal(strError, ex.Message);
        // Passes only if the error path closed the response carried by the WebException.
        Assert.True(server.ClientClosed.Wait(2000));
      }
    }

    [Fact]
    public void RefusedConnectionRaisesOnErrorInBothModes()
    {
      // Binding to port 0 and stopping at once yields a port with no listener, so the connection
      // is refused.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      string strURL = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/";
      listener.Stop();
      CWebRequest oReq = NewRequest(strURL);
      string strError = null;
      oReq.OnError += (ErrorNumber, ErrorDescription) => strError = ErrorDescription;
      Assert.ThrowsAny<Exception>(() => oReq.Start(false));
      // A refused connection also surfaces at EndGetResponse, not in Start's own steps.
      Assert.StartsWith("CWebRequest.ReadCallBack: 120행. ", strError);

      oReq = NewRequest(strURL);
      ManualResetEventSlim failed = new ManualResetEventSlim();
      oReq.OnError += (ErrorNumber, ErrorDescription) => failed.Set();
      oReq.Start(true);
      Assert.True(failed.Wait(5000));
    }

    [Fact]
    public void RequestSlowerThanTimeoutFailsAsTimedOut()
    {
      // The server sleeps 2000 ms against a 300 ms timeout, so WaitOne gives up, the request is
      // aborted and the TimeoutException is rethrown.
      using (TestServer server = new TestServer(request => { Thread.Sleep(2000); return Ok(request); }))
      {
        CWebRequest oReq = NewRequest(server.Url + "/slow", "GET", 300);
        Exception ex = Assert.ThrowsAny<Exception>(() => oReq.Start(false));
        Assert.Contains("timed out", ex.Message);
      }
    }

    /// <summary>
    /// /target succeeds, anything under /dir/ redirects with a relative Location, and every other
    /// path redirects to /target.
    /// </summary>
    private static byte[] RedirectToTarget(string request)
    {
      if (request.StartsWith("GET /target "))
        return TestServer.Response("200 OK", "", "arrived");
      if (request.StartsWith("GET /dir/"))
        return TestServer.Response("302 Found", "Location: next?a=1\r\n", "moved");
      return TestServer.Response("302 Found", "Location: /target\r\n", "moved");
    }

    [Fact]
    public void RedirectIsFollowedOrRaisedAsOnRedirect()
    {
      using (TestServer server = new TestServer(RedirectToTarget))
      {
        CWebRequest oReq = NewRequest(server.Url + "/start");
        oReq.AllowAutoRedirect = true;
        // Auto-redirect follows through to /target, so ResponseURL is the final address.
        oReq.Start(false);
        Assert.Equal(server.Url + "/target", oReq.ResponseURL);
        Assert.Equal("arrived" + Environment.NewLine, oReq.ResponseText);

        oReq = NewRequest(server.Url + "/start");
        oReq.AllowAutoRedirect = false;
        string strRedirect = null;
        bool bFinished = false;
        oReq.OnRedirect += (strResponseURL, dicHeaders, strRedirectURL) => strRedirect = strResponseURL + " " + strRedirectURL;
        oReq.OnResponseFinished += (strResponseURL, dicHeaders, strResponseText) => bFinished = true;
        // With redirects off, the 302 goes to OnRedirect and not OnResponseFinished. Its body is
        // still read, because 302 is in the body-reading range.
        oReq.Start(false);
        Assert.Equal(302, oReq.StatusCode);
        Assert.Equal(server.Url + "/start " + server.Url + "/target", strRedirect);
        Assert.False(bFinished);
        Assert.Equal("moved" + Environment.NewLine, oReq.ResponseText);

        // AllowAutoRedirect keeps its false default here, and next?a=1 resolves against the
        // /dir/start URL.
        oReq = NewRequest(server.Url + "/dir/start");
        oReq.OnRedirect += (strResponseURL, dicHeaders, strRedirectURL) => strRedirect = strRedirectURL;
        oReq.Start(false);
        Assert.Equal(server.Url + "/dir/next?a=1", strRedirect);
      }
    }

    [Fact]
    public void ProxyReceivesTheRequestOnlyWhenSet()
    {
      using (TestServer server = new TestServer(Ok))
      {
        CWebRequest oReq = NewRequest(server.Url + "/page");
        oReq.Proxy = server.Url;
        oReq.Start(false);
        // A request sent through a proxy carries the absolute URL in its request line, while a
        // direct one carries only the path.
        Assert.StartsWith("GET " + server.Url + "/page HTTP/1.1\r\n", server.LastRequest);

        NewRequest(server.Url + "/page").Start(false);
        Assert.StartsWith("GET /page HTTP/1.1\r\n", server.LastRequest);
      }
    }

    /// <summary>
    /// Compresses only when the request advertises gzip, which makes that header visible in the
    /// reply.
    /// </summary>
    private static byte[] GzipWhenAsked(string request)
    {
      if (!request.Contains("Accept-Encoding: gzip"))
        return TestServer.Response("200 OK", "", "plain text");
      MemoryStream body = new MemoryStream();
      using (GZipStream gzip = new GZipStream(body, CompressionMode.Compress))
        gzip.Write(Encoding.UTF8.GetBytes("plain text"));
      return TestServer.Response("200 OK", "Content-Encoding: gzip\r\n", body.ToArray());
    }

    [Fact]
    public void AutomaticDecompressAsksForGzipAndDecodesTheBodyOnlyWhenTrue()
    {
      using (TestServer server = new TestServer(GzipWhenAsked))
      {
        CWebRequest oReq = NewRequest(server.Url + "/");
        oReq.AutomaticDecompress = true;
        oReq.Start(false);
        Assert.Equal("plain text" + Environment.NewLine, oReq.ResponseText);

        oReq = NewRequest(server.Url + "/");
        oReq.AutomaticDecompress = false;
        oReq.Start(false);
        // With decompression off, Initialize's None setting stands and no Accept-Encoding header
        // is sent.
        Assert.DoesNotContain("Accept-Encoding", server.LastRequest);
      }
    }

    [Fact]
    public void DebugLogHasEachStepOfTheRequestAndTheDisposeWithTimestampAndId()
    {
      string strLog = Path.GetTempFileName();
      try
      {
        using (TestServer server = new TestServer(Ok))
        {
          CWebRequest oReq = NewRequest(server.Url + "/a.txt");
          oReq.Debug = true;
          oReq.LogPath = strLog;
          oReq.UniqueId = "req7";
          oReq.Start(false);
          oReq.Dispose();
          Assert.Null(oReq.ResponseHeaders);
        }
        string[] lines = File.ReadAllLines(strLog);
        Assert.Contains(lines, line => line.EndsWith("req7: HTTP Request start"));
        Assert.Contains(lines, line => line.EndsWith("req7: \tStatusCode = 200"));
        Assert.Contains(lines, line => line.EndsWith("req7: HTTP Response end"));
        // Dispose logs after clearing its fields, so its entry is the last line.
        Assert.EndsWith("req7: Dispose", lines[^1]);
        // Empty lines are allowed because the response-end entry carries its own CRLF and
        // WriteLine adds another.
        Assert.All(lines, line => Assert.Matches(@"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d    req7: .*)?$", line));
      }
      finally
      {
        File.Delete(strLog);
      }
    }

    [Fact]
    public void DebugLogIsNotWrittenWhenDebugLogPathOrUniqueIdIsUnset()
    {
      // A fresh name that does not exist yet; any log write would create it, since the file is
      // opened for appending.
      string strLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      using (TestServer server = new TestServer(Ok))
      {
        // Each of the three requests leaves out one of Debug, UniqueId and LogPath.
        CWebRequest oReq = NewRequest(server.Url + "/");
        oReq.LogPath = strLog;
        oReq.UniqueId = "req8";
        oReq.Start(false);
        oReq = NewRequest(server.Url + "/");
        oReq.Debug = true;
        oReq.LogPath = strLog;
        oReq.Start(false);
        oReq = NewRequest(server.Url + "/");
        oReq.Debug = true;
        oReq.UniqueId = "req8";
        oReq.Start(false);
      }
      Assert.False(File.Exists(strLog));
    }

    [Fact]
    public void AbortCancelsARunningRequestAndRaisesOnError()
    {
      // The 3000 ms server delay outlasts the 2000 ms wait, so the event must come from Abort
      // failing EndGetResponse at marker 120.
      using (TestServer server = new TestServer(request => { Thread.Sleep(3000); return Ok(request); }))
      {
        CWebRequest oReq = NewRequest(server.Url + "/slow");
        ManualResetEventSlim failed = new ManualResetEventSlim();
        string strError = null;
        oReq.OnError += (ErrorNumber, ErrorDescription) => { strError = ErrorDescription; failed.Set(); };
        oReq.Start(true);
        oReq.Abort();
        Assert.True(failed.Wait(2000));
        Assert.StartsWith("CWebRequest.ReadCallBack: 120행. ", strError);
      }
    }

    [Fact]
    public void KeepAliveStopsWithAnErrorOnDotNet()
    {
      using (TestServer server = new TestServer(Ok))
      {
        CWebRequest oReq = NewRequest(server.Url + "/");
        oReq.KeepAlive = true;
        string strError = null;
        oReq.OnError += (ErrorNumber, ErrorDescription) => strError = ErrorDescription;
        oReq.Start(true);
        // With KeepAlive on, Start takes the reflection step, which this test expects to fail at
        // marker 240. An asynchronous Start reports that through OnError instead of throwing.
        Assert.StartsWith("CWebRequest.Start: 240행. ", strError);
      }
    }

    [Fact]
    public void ComRegistrationNamesTheClassItsInterfaceAndItsEvents()
    {
      Type type = typeof(CWebRequest);
      Assert.Equal(CWebRequest.ClassId, type.GUID.ToString());
      Assert.Equal(CWebRequest.InterfaceId, typeof(CWebRequest._CWebRequest).GUID.ToString());
      ComSourceInterfacesAttribute source = (ComSourceInterfacesAttribute) Attribute.GetCustomAttribute(type, typeof(ComSourceInterfacesAttribute));
      // The attribute names the events interface as a type name string, resolved here within the
      // class's assembly.
      Type events = type.Assembly.GetType(source.Value);
      Assert.Equal(CWebRequest.EventsId, events.GUID.ToString());
      // Every event method must have a same-named event on the class.
      Assert.All(events.GetMethods(), method => Assert.NotNull(type.GetEvent(method.Name)));
    }
  }
}
