/*
 * Wraps HttpWebRequest in a COM-visible object. Callers call Initialize with a URL, set options
 * that are only stored in fields, queue headers and then call Start. Start copies the stored
 * options onto the request and writes any POST body as UTF-8. It then either waits for the
 * response itself or hands it to a thread-pool callback. ReadCallBack stores the status, final
 * URL, headers and body for the result properties, then raises OnResponseFinished, OnRedirect or
 * OnError according to the status. Every failure becomes an error number and a description that
 * carries a step marker; it is logged through wd, raised as OnError and, in synchronous mode,
 * rethrown.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZendeRel
{
  /// <summary>
  /// The events interface is named by its nested type name as a string, so renaming __CWebRequest
  /// or the namespace breaks event binding.
  /// </summary>
  [ClassInterface(ClassInterfaceType.None)]
  [Guid(CWebRequest.ClassId)]
  [ComSourceInterfaces("ZendeRel.CWebRequest+__CWebRequest")]
  [ComClass(CWebRequest.ClassId, CWebRequest.InterfaceId, CWebRequest.EventsId)]
  public class CWebRequest : CWebRequest._CWebRequest
  {
    /// <summary>
    /// Fixed COM identities for the class, its dispatch interface and its event interface. Changing
    /// one makes COM clients see a different type, and a test checks that each reaches its
    /// attribute.
    /// </summary>
    public const string ClassId = "952d6ab5-cccd-401b-b7ed-eb8bbbdd0b39";
    public const string InterfaceId = "07a87747-acad-46e1-9e66-7289295b627b";
    public const string EventsId = "e1a597f9-8950-4ac4-919f-6f15d7a9807d";
    /// <summary>
    /// Backing delegates for the events. Raising code copies each into a local before the null
    /// check, so a concurrent unsubscribe cannot null it between the check and the call.
    /// </summary>
    private CWebRequest.OnErrorEventHandler OnErrorEvent;
    private CWebRequest.OnResponseFinishedEventHandler OnResponseFinishedEvent;
    private CWebRequest.OnRedirectEventHandler OnRedirectEvent;
    /// <summary>
    /// Created by Initialize and used by Start and Abort, so Initialize must come first; Dispose
    /// sets it to null.
    /// </summary>
    private HttpWebRequest m_Req;
    /// <summary>
    /// Kept as the base against which GetAbsoluteUrl resolves relative Location values.
    /// </summary>
    private string m_strURL;
    private string m_Method;
    private string m_UserAgent;
    private string m_Referer;
    private string m_Accept;
    /// <summary>
    /// Empty means the request keeps its default proxy; Start installs a WebProxy only for a
    /// non-empty value.
    /// </summary>
    private string m_Proxy = "";
    /// <summary>
    /// Milliseconds, used both as HttpWebRequest.Timeout and as the wait limit of synchronous
    /// Start. With 0, the default, that wait returns immediately.
    /// </summary>
    private int m_Timeout;
    private bool m_KeepAlive;
    private string m_ContentType;
    private bool m_AutomaticDecompress;
    /// <summary>
    /// False until set, and Initialize copies it to the request, so redirects reach OnRedirect
    /// unless the caller opts in.
    /// </summary>
    private bool m_AllowAutoRedirect;
    /// <summary>
    /// Queued by AddHeader and copied onto the request in Start. Initialize does not clear it.
    /// Adding a name twice joins the values, so a then b is sent as a,b.
    /// </summary>
    private NameValueCollection m_Headers = new NameValueCollection();
    /// <summary>
    /// Set by Start; decides whether a Start failure is only raised as OnError or is also rethrown.
    /// </summary>
    private bool m_Async;
    /// <summary>
    /// Never null: the setter maps null to empty, and an empty value means no body is written.
    /// </summary>
    private string m_PostData = "";
    private bool m_Debug;
    private string m_UniqueId;
    private string m_LogPath;
    private HttpStatusCode m_StatusCode;
    /// <summary>
    /// Response headers, created empty by each Initialize and filled by ReadCallBack. A plain
    /// Hashtable, so key lookups are case-sensitive.
    /// </summary>
    private Hashtable m_dicHeaders;
    private string m_ResponseURL;
    private string m_ResponseText;
    /// <summary>
    /// Zero after Initialize; synchronous Start treats a nonzero value after ReadCallBack as
    /// failure.
    /// </summary>
    private int m_ErrorNumber;
    private string m_ErrorDescription;
    /// <summary>
    /// Static, so log appends from every instance are serialized, even when they go to different
    /// LogPath files.
    /// </summary>
    private static object lockThis = new object();

    /// <summary>
    /// Raised for every failure in ReadCallBack, and for Start failures when Start was
    /// asynchronous. The accessor builds the combined delegate from a snapshot and publishes it
    /// with CompareExchange, retrying if another thread changed the field in between, so concurrent
    /// adds and removes are not lost.
    /// </summary>
    public event CWebRequest.OnErrorEventHandler OnError
    {
      add
      {
        CWebRequest.OnErrorEventHandler onErrorEventHandler = this.OnErrorEvent;
        CWebRequest.OnErrorEventHandler comparand;
        do
        {
          comparand = onErrorEventHandler;
          CWebRequest.OnErrorEventHandler onErrorEventHandler2 = (CWebRequest.OnErrorEventHandler) Delegate.Combine(comparand, value);
          onErrorEventHandler = Interlocked.CompareExchange<CWebRequest.OnErrorEventHandler>(ref this.OnErrorEvent, onErrorEventHandler2, comparand);
        }
        while (onErrorEventHandler != comparand);
      }
      // Same retry loop using Delegate.Remove; removing a handler that is not subscribed leaves
      // the list unchanged.
      remove
      {
        CWebRequest.OnErrorEventHandler onErrorEventHandler = this.OnErrorEvent;
        CWebRequest.OnErrorEventHandler comparand;
        do
        {
          comparand = onErrorEventHandler;
          CWebRequest.OnErrorEventHandler onErrorEventHandler2 = (CWebRequest.OnErrorEventHandler) Delegate.Remove(comparand, value);
          onErrorEventHandler = Interlocked.CompareExchange<CWebRequest.OnErrorEventHandler>(ref this.OnErrorEvent, onErrorEventHandler2, comparand);
        }
        while (onErrorEventHandler != comparand);
      }
    }

    /// <summary>
    /// Raised for 2xx statuses and for 3xx statuses other than 301, 302, 303, 307 and 308, with the
    /// final URL, the header table and the body.
    /// </summary>
    public event CWebRequest.OnResponseFinishedEventHandler OnResponseFinished
    {
      add
      {
        CWebRequest.OnResponseFinishedEventHandler onResponseFinishedEventHandler = this.OnResponseFinishedEvent;
        CWebRequest.OnResponseFinishedEventHandler comparand;
        do
        {
          comparand = onResponseFinishedEventHandler;
          CWebRequest.OnResponseFinishedEventHandler finishedEventHandler2 = (CWebRequest.OnResponseFinishedEventHandler) Delegate.Combine(comparand, value);
          onResponseFinishedEventHandler = Interlocked.CompareExchange<CWebRequest.OnResponseFinishedEventHandler>(ref this.OnResponseFinishedEvent, finishedEventHandler2, comparand);
        }
        while (onResponseFinishedEventHandler != comparand);
      }
      remove
      {
        CWebRequest.OnResponseFinishedEventHandler onResponseFinishedEventHandler = this.OnResponseFinishedEvent;
        CWebRequest.OnResponseFinishedEventHandler comparand;
        do
        {
          comparand = onResponseFinishedEventHandler;
          CWebRequest.OnResponseFinishedEventHandler finishedEventHandler2 = (CWebRequest.OnResponseFinishedEventHandler) Delegate.Remove(comparand, value);
          onResponseFinishedEventHandler = Interlocked.CompareExchange<CWebRequest.OnResponseFinishedEventHandler>(ref this.OnResponseFinishedEvent, finishedEventHandler2, comparand);
        }
        while (onResponseFinishedEventHandler != comparand);
      }
    }

    /// <summary>
    /// Raised for 301, 302, 303, 307 and 308, with the Location value made absolute.
    /// </summary>
    public event CWebRequest.OnRedirectEventHandler OnRedirect
    {
      add
      {
        CWebRequest.OnRedirectEventHandler onRedirectEventHandler = this.OnRedirectEvent;
        CWebRequest.OnRedirectEventHandler comparand;
        do
        {
          comparand = onRedirectEventHandler;
          CWebRequest.OnRedirectEventHandler onRedirectEventHandler2 = (CWebRequest.OnRedirectEventHandler) Delegate.Combine(comparand, value);
          onRedirectEventHandler = Interlocked.CompareExchange<CWebRequest.OnRedirectEventHandler>(ref this.OnRedirectEvent, onRedirectEventHandler2, comparand);
        }
        while (onRedirectEventHandler != comparand);
      }
      remove
      {
        CWebRequest.OnRedirectEventHandler onRedirectEventHandler = this.OnRedirectEvent;
        CWebRequest.OnRedirectEventHandler comparand;
        do
        {
          comparand = onRedirectEventHandler;
          CWebRequest.OnRedirectEventHandler onRedirectEventHandler2 = (CWebRequest.OnRedirectEventHandler) Delegate.Remove(comparand, value);
          onRedirectEventHandler = Interlocked.CompareExchange<CWebRequest.OnRedirectEventHandler>(ref this.OnRedirectEvent, onRedirectEventHandler2, comparand);
        }
        while (onRedirectEventHandler != comparand);
      }
    }

    /// <summary>
    /// An absolute value is returned unchanged; a relative one is resolved against the URL given to
    /// Initialize. For example, next?a=1 from .../dir/start becomes .../dir/next?a=1. A null value
    /// makes the Uri constructor throw.
    /// </summary>
    private string GetAbsoluteUrl(string strRelUrl)
    {
      Uri uri = new Uri(strRelUrl, UriKind.RelativeOrAbsolute);
      string str;
      if (uri.IsAbsoluteUri)
        str = strRelUrl;
      else
        str = new Uri(new Uri(this.m_strURL), strRelUrl).AbsoluteUri;
      return str;
    }

    /// <summary>
    /// Creates the request, turns decompression off and applies the current redirect setting. It
    /// also resets every result field, including the error number that synchronous Start checks.
    /// </summary>
    public void Initialize(string strURL)
    {
      this.m_strURL = strURL;
      this.m_Req = (HttpWebRequest) WebRequest.Create(strURL);
      this.m_Req.AutomaticDecompression = DecompressionMethods.None;
      this.m_Req.AllowAutoRedirect = this.m_AllowAutoRedirect;
      this.m_dicHeaders = new Hashtable();
      this.m_ResponseText = "";
      this.m_ResponseURL = "";
      this.m_ErrorDescription = "";
      this.m_ErrorNumber = 0;
      this.m_StatusCode = 0;
    }

    internal HttpWebRequest Request
    {
      get
      {
        return this.m_Req;
      }
    }

    public string PostData
    {
      get
      {
        return this.m_PostData;
      }
      set
      {
        // VB string comparison treats null as equal to empty, so both null and empty are stored as
        // empty.
        if (Operators.CompareString(value, null, false) == 0)
          value = "";
        this.m_PostData = value;
      }
    }

    public string Method
    {
      get
      {
        return this.m_Method;
      }
      set
      {
        this.m_Method = value;
      }
    }

    public string UserAgent
    {
      get
      {
        return this.m_UserAgent;
      }
      set
      {
        this.m_UserAgent = value;
      }
    }

    public string Referer
    {
      get
      {
        return this.m_Referer;
      }
      set
      {
        this.m_Referer = value;
      }
    }

    public string Accept
    {
      get
      {
        return this.m_Accept;
      }
      set
      {
        this.m_Accept = value;
      }
    }

    public string Proxy
    {
      set
      {
        this.m_Proxy = value;
      }
    }

    public int Timeout
    {
      get
      {
        return this.m_Timeout;
      }
      set
      {
        this.m_Timeout = value;
      }
    }

    public bool KeepAlive
    {
      get
      {
        return this.m_KeepAlive;
      }
      set
      {
        this.m_KeepAlive = value;
      }
    }

    public bool Debug
    {
      get
      {
        return this.m_Debug;
      }
      set
      {
        this.m_Debug = value;
      }
    }

    public string UniqueId
    {
      get
      {
        return this.m_UniqueId;
      }
      set
      {
        this.m_UniqueId = value;
      }
    }

    public string LogPath
    {
      get
      {
        return this.m_LogPath;
      }
      set
      {
        this.m_LogPath = value;
      }
    }

    public string ContentType
    {
      get
      {
        return this.m_ContentType;
      }
      set
      {
        this.m_ContentType = value;
      }
    }

    public bool AutomaticDecompress
    {
      get
      {
        return this.m_AutomaticDecompress;
      }
      set
      {
        this.m_AutomaticDecompress = value;
      }
    }

    public bool AllowAutoRedirect
    {
      get
      {
        return this.m_AllowAutoRedirect;
      }
      set
      {
        this.m_AllowAutoRedirect = value;
      }
    }

    /// <summary>
    /// Names and values are not checked here; a failure adding them surfaces in Start at step
    /// marker 190.
    /// </summary>
    public void AddHeader(string strName, string strValue)
    {
      this.m_Headers.Add(strName, strValue);
    }

    /// <summary>
    /// With bAsync false, Start blocks for up to Timeout and runs ReadCallBack on the calling
    /// thread; with true, it returns once SharedReadCallback is queued. num1 is a step marker: each
    /// assignment records progress, and the catch puts the last value reached into the error text
    /// through Information.Erl.
    /// </summary>
    public void Start(bool bAsync)
    {
      this.wd("HTTP Request start");
      this.wd("\tURL = " + this.m_strURL);
      int num1 = 20;
      try
      {
        num1 = 21;
        this.m_Async = bAsync;
        num1 = 30;
        this.m_Req.Method = this.m_Method;
        num1 = 40;
        this.m_Req.UserAgent = this.m_UserAgent;
        num1 = 50;
        this.m_Req.Referer = this.m_Referer;
        num1 = 60;
        this.m_Req.Accept = this.m_Accept;
        num1 = 70;
        if (this.m_Proxy.Length > 0)
          this.m_Req.Proxy = new WebProxy(this.m_Proxy);
        num1 = 80;
        this.m_Req.Timeout = this.m_Timeout;
        num1 = 100;
        this.m_Req.KeepAlive = this.m_KeepAlive;
        num1 = 110;
        this.m_Req.ContentType = this.m_ContentType;
        // Otherwise decompression stays None from Initialize, so no Accept-Encoding is advertised
        // and any compressed body is read as it arrives.
        if (this.m_AutomaticDecompress)
          this.m_Req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        num1 = 161;
        num1 = 162;
        // Applied again because the property may have changed since Initialize.
        this.m_Req.AllowAutoRedirect = this.m_AllowAutoRedirect;
        this.wd("\theaders");
        num1 = 170;
        // The indexer of NameValueCollection returns all values of a name joined by commas, so a
        // repeated name becomes one header.
        for (int index = 0; index <= this.m_Headers.Count - 1; ++index)
        {
          num1 = 190;
          this.m_Req.Headers.Add(this.m_Headers.Keys[index], this.m_Headers[index]);
          num1 = 191;
          this.wd("\t\t" + this.m_Headers.Keys[index] + " = " + this.m_Headers[index]);
          num1 = 200;
        }
        num1 = 210;
        // Sets the non-public HttpBehaviour property of this request's ServicePoint to zero by
        // reflection. If the property is not found, SetValue fails at marker 240.
        if (this.m_Req.KeepAlive)
        {
          num1 = 220;
          ServicePoint servicePoint = this.m_Req.ServicePoint;
          num1 = 230;
          PropertyInfo property = servicePoint.GetType().GetProperty("HttpBehaviour", BindingFlags.Instance | BindingFlags.NonPublic);
          num1 = 240;
          property.SetValue(servicePoint, (byte) 0, null);
          num1 = 250;
        }
        num1 = 251;
        // The byte count, not the character count, becomes Content-Length; for example, name=한글 is
        // 11 bytes. The length has to be set before the request stream is opened.
        if (this.m_PostData.Length > 0)
        {
          byte[] bytes = Encoding.UTF8.GetBytes(this.m_PostData);
          num1 = 252;
          this.m_Req.ContentLength = bytes.Length;
          num1 = 253;
          using (Stream requestStream = this.m_Req.GetRequestStream())
          {
            num1 = 254;
            requestStream.Write(bytes, 0, bytes.Length);
            num1 = 255;
            requestStream.Close();
          }
          num1 = 256;
        }
        num1 = 257;
        if (this.m_Async)
        {
          num1 = 260;
          // The instance itself is the async state, which lets the static callback find it.
          this.m_Req.BeginGetResponse(new AsyncCallback(CWebRequest.SharedReadCallback), this);
          num1 = 270;
        }
        else
        {
          num1 = 280;
          // HttpWebRequest.Timeout does not bound BeginGetResponse, so this path enforces
          // m_Timeout by waiting on the handle; a value of -1 waits without limit.
          IAsyncResult asyncResult = this.m_Req.BeginGetResponse(null, null);
          num1 = 290;
          if (asyncResult.AsyncWaitHandle.WaitOne(this.m_Timeout))
          {
            num1 = 300;
            // ReadCallBack reports failures through OnError and the error fields instead of
            // throwing, so the error number is the only sign of failure here. It is thrown on as
            // an Exception that carries ReadCallBack's description.
            this.ReadCallBack(asyncResult, this);
            num1 = 310;
            if (this.m_ErrorNumber != 0)
            {
              num1 = 320;
              throw new Exception(this.m_ErrorDescription);
            }
            else
            {
              num1 = 340;
            }
          }
          else
          {
            num1 = 350;
            // The pending request is aborted before the TimeoutException is thrown; the catch
            // below rethrows it.
            this.m_Req.Abort();
            throw new TimeoutException("http request timed out");
          }
          num1 = 370;
        }
      }
      catch (Exception ex)
      {
        // Records the exception and the step marker for Err and Erl. The description becomes
        // CWebRequest.Start: followed by the marker and the message, e.g. marker 240 for a
        // keep-alive failure.
        ProjectData.SetProjectError(ex, num1);
        num1 = 380;
        this.m_ErrorNumber = Information.Err().Number;
        num1 = 390;
        this.m_ErrorDescription = "CWebRequest.Start: " + Conversions.ToString(Information.Erl()) + "행. " + Information.Err().Description;
        num1 = 400;
        this.wd("Start error: " + Conversions.ToString(this.m_ErrorNumber) + ", " + this.m_ErrorDescription);
        num1 = 410;
        // Asynchronous callers only receive OnError. Synchronous callers get the original
        // exception rethrown, so its message is still ReadCallBack's text when the failure came
        // from there, while m_ErrorDescription now holds the Start-prefixed form.
        if (this.m_Async)
        {
          num1 = 420;
          CWebRequest.OnErrorEventHandler onErrorEvent = this.OnErrorEvent;
          if (onErrorEvent != null)
            onErrorEvent(this.m_ErrorNumber, this.m_ErrorDescription);
          num1 = 430;
        }
        else
        {
          num1 = 440;
          throw;
        }
        ProjectData.ClearProjectError();
      }
      this.wd("HTTP Request end");
    }

    /// <summary>
    /// Thread-pool entry for asynchronous Start. It recovers the instance from the state and runs
    /// ReadCallBack, so events fire on that thread.
    /// </summary>
    private static void SharedReadCallback(IAsyncResult ar)
    {
      CWebRequest asyncState = (CWebRequest) ar.AsyncState;
      asyncState.ReadCallBack(ar, asyncState);
    }

    /// <summary>
    /// oMe supplies the request, while all results are written to this; both callers pass the same
    /// instance for both. Exceptions in the body are caught, stored in the error fields and raised
    /// as OnError.
    /// </summary>
    internal void ReadCallBack(IAsyncResult ar, CWebRequest oMe)
    {
      // Collected only so the general catch can report the headers already seen.
      string strHeaders = "";
      HttpWebRequest httpWebRequest = oMe.Request;
      this.wd("HTTP Response start");
      int num1 = 110;
      try
      {
        num1 = 120;
        // HttpWebRequest throws WebException here for refused connections, aborts and error
        // statuses such as 404, so all of these report marker 120.
        using (HttpWebResponse response = (HttpWebResponse) httpWebRequest.EndGetResponse(ar))
        {
          num1 = 130;
          this.m_StatusCode = response.StatusCode;
          num1 = 140;
          this.m_ResponseURL = response.ResponseUri.AbsoluteUri;
          num1 = 150;
          this.wd("\tStatusCode = " + Conversions.ToString((int) this.m_StatusCode));
          num1 = 160;
          this.wd("\tResponseURL = " + this.m_ResponseURL);
          num1 = 170;
          this.wd("\theaders");
          num1 = 180;
          for (int index = 0; index <= response.Headers.Count - 1; ++index)
          {
            num1 = 190;
            // Hashtable.Add throws on a repeated key, so the table must be the fresh one from
            // Initialize.
            this.m_dicHeaders.Add(response.Headers.Keys[index], response.Headers[index]);
            num1 = 200;
            this.wd("\t\t" + response.Headers.Keys[index] + " = " + response.Headers[index]);
            num1 = 210;
            strHeaders = strHeaders + response.Headers.Keys[index] + " = " + response.Headers[index] + "\r\n";
            num1 = 220;
          }
          num1 = 230;
          // The body is read only for 2xx and for 302; other statuses leave ResponseText empty
          // from Initialize.
          if (200 <= (int) response.StatusCode && (int) response.StatusCode < 300 || response.StatusCode == HttpStatusCode.Found)
          {
            num1 = 240;
            using (Stream stream = response.GetResponseStream())
            {
              num1 = 250;
              // The encoding is detected from a byte-order mark, otherwise UTF-8 is used. Reading
              // by line and appending with AppendLine normalizes line ends and adds one after the
              // last line, so hello becomes hello plus Environment.NewLine.
              using (StreamReader streamReader = new StreamReader(stream, true))
              {
                num1 = 260;
                StringBuilder stringBuilder = new StringBuilder();
                num1 = 270;
                while (!streamReader.EndOfStream)
                {
                  num1 = 280;
                  string str = streamReader.ReadLine();
                  num1 = 290;
                  stringBuilder.AppendLine(str);
                  num1 = 300;
                }
                num1 = 310;
                this.m_ResponseText = stringBuilder.ToString();
                num1 = 320;
              }
              num1 = 330;
            }
            num1 = 340;
          }
          num1 = 350;
          // 2xx and the remaining 3xx codes, such as 304, count as finished. 301, 302, 303, 307
          // and 308 go to OnRedirect. Anything else becomes an error carrying the status code and
          // description.
          if (200 <= (int) response.StatusCode && (int) response.StatusCode < 400 && !(response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect))
          {
            num1 = 360;
            CWebRequest.OnResponseFinishedEventHandler finishedEvent = this.OnResponseFinishedEvent;
            if (finishedEvent != null)
              finishedEvent(this.m_ResponseURL, this.m_dicHeaders, this.m_ResponseText);
            num1 = 370;
          }
          else if (300 <= (int) response.StatusCode && (int) response.StatusCode < 400)
          {
            num1 = 380;
            CWebRequest.OnRedirectEventHandler onRedirectEvent = this.OnRedirectEvent;
            if (onRedirectEvent != null)
              onRedirectEvent(this.m_ResponseURL, this.m_dicHeaders, this.GetAbsoluteUrl(response.Headers["Location"]));
            num1 = 390;
          }
          else
          {
            num1 = 400;
            this.m_ErrorNumber = (int) response.StatusCode;
            num1 = 410;
            this.m_ErrorDescription = response.StatusDescription;
            num1 = 420;
            CWebRequest.OnErrorEventHandler onErrorEvent = this.OnErrorEvent;
            if (onErrorEvent != null)
              onErrorEvent(this.m_ErrorNumber, this.m_ErrorDescription);
            num1 = 430;
          }
          num1 = 440;
        }
        num1 = 450;
      }
      catch (WebException webException)
      {
        // The description adds the WebException status and, when a response came with it, that
        // response's URL and headers. The response is then closed to release the connection.
        ProjectData.SetProjectError(webException, num1);
        num1 = 460;
        this.m_ErrorNumber = Information.Err().Number;
        num1 = 470;
        this.m_ErrorDescription = "CWebRequest.ReadCallBack: " + Conversions.ToString(Information.Erl()) + "행. " + webException.Message + "\r\nStatus = " + Conversions.ToString((int) webException.Status) + "\r\nResponse = " + webException.Response?.ToString() + "\r\nResponseURL = " + webException.Response?.ResponseUri?.AbsoluteUri + "\r\nstrHeaders = " + webException.Response?.Headers?.ToString();
        num1 = 480;
        this.wd("ReadCallBack error: " + Conversions.ToString(this.m_ErrorNumber) + ", " + this.m_ErrorDescription);
        webException.Response?.Close();
        num1 = 490;
        CWebRequest.OnErrorEventHandler onErrorEvent = this.OnErrorEvent;
        if (onErrorEvent != null)
          onErrorEvent(this.m_ErrorNumber, this.m_ErrorDescription);
        num1 = 500;
        ProjectData.ClearProjectError();
      }
      catch (Exception exception)
      {
        // Catches other failures, such as a missing Location header, and reports them with the URL
        // and headers already read.
        ProjectData.SetProjectError(exception, num1);
        num1 = 510;
        this.m_ErrorNumber = Information.Err().Number;
        num1 = 520;
        this.m_ErrorDescription = "CWebRequest.ReadCallBack: " + Conversions.ToString(Information.Erl()) + "행. " + exception.Message + "\r\nm_ResponseURL = " + this.m_ResponseURL + "\r\nstrHeaders = " + strHeaders;
        num1 = 530;
        this.wd("ReadCallBack error: " + Conversions.ToString(this.m_ErrorNumber) + ", " + this.m_ErrorDescription);
        num1 = 540;
        CWebRequest.OnErrorEventHandler onErrorEvent = this.OnErrorEvent;
        if (onErrorEvent != null)
          onErrorEvent(this.m_ErrorNumber, this.m_ErrorDescription);
        ProjectData.ClearProjectError();
      }
      finally
      {
        num1 = 550;
        httpWebRequest = null;
        num1 = 560;
      }
      num1 = 570;
      this.wd("HTTP Response end\r\n");
    }

    /// <summary>
    /// Cancels a pending request; an asynchronous Start then reports the failure through OnError
    /// from the callback.
    /// </summary>
    public void Abort()
    {
      this.m_Req.Abort();
    }

    /// <summary>
    /// Null after Dispose; until then it holds the last response's headers until the next
    /// Initialize.
    /// </summary>
    public Hashtable ResponseHeaders
    {
      get
      {
        return this.m_dicHeaders;
      }
    }

    public string ResponseURL
    {
      get
      {
        return this.m_ResponseURL;
      }
    }

    public string ResponseText
    {
      get
      {
        return this.m_ResponseText;
      }
    }

    /// <summary>
    /// Stays 0 until a response arrives, including when EndGetResponse fails.
    /// </summary>
    public int StatusCode
    {
      get
      {
        return (int) this.m_StatusCode;
      }
    }

    /// <summary>
    /// Drops the request and both header collections without aborting the request. Logging still
    /// works afterwards, so the Dispose entry is written last.
    /// </summary>
    public void Dispose()
    {
      this.m_Req = null;
      if (this.m_Headers != null)
      {
        this.m_Headers.Clear();
        this.m_Headers = null;
      }
      if (this.m_dicHeaders != null)
      {
        this.m_dicHeaders.Clear();
        this.m_dicHeaders = null;
      }
      this.wd("Dispose");
    }

    /// <summary>
    /// Writes only when Debug is set and both LogPath and UniqueId are non-empty; VB comparison
    /// treats null as empty, and any non-empty string compares above it. Each entry opens, appends
    /// to and closes the file under the shared lock.
    /// </summary>
    private void wd(string str)
    {
      if (!this.m_Debug || Operators.CompareString(this.m_LogPath, null, false) <= 0 || Operators.CompareString(this.m_UniqueId, null, false) <= 0)
        return;
      lock (CWebRequest.lockThis)
      {
        using (StreamWriter streamWriter = System.IO.File.AppendText(this.m_LogPath))
          streamWriter.WriteLine("{0}    {1}: {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), this.m_UniqueId, str);
      }
    }

    /// <summary>
    /// ErrorNumber is the VB error number from Err, or the HTTP status for an unexpected status
    /// code.
    /// </summary>
    public delegate void OnErrorEventHandler(int ErrorNumber, string ErrorDescription);

    /// <summary>
    /// strRedirectURL is the Location value resolved to an absolute URL.
    /// </summary>
    public delegate void OnRedirectEventHandler(string strResponseURL, Hashtable dicHeaders, string strRedirectURL);

    public delegate void OnResponseFinishedEventHandler(string strResponseURL, Hashtable dicHeaders, string strResponseText);

    /// <summary>
    /// Late-bound COM clients call members by these DispIds, so the numbers stay fixed when members
    /// are added.
    /// </summary>
    [Guid(CWebRequest.InterfaceId)]
    [ComVisible(true)]
    public interface _CWebRequest
    {
      [DispId(1)]
      void Initialize(string strURL);

      [DispId(2)]
      string PostData { [DispId(2)] get; [DispId(2)] set; }

      [DispId(3)]
      string Method { [DispId(3)] get; [DispId(3)] set; }

      [DispId(4)]
      string UserAgent { [DispId(4)] get; [DispId(4)] set; }

      [DispId(5)]
      string Referer { [DispId(5)] get; [DispId(5)] set; }

      [DispId(6)]
      string Accept { [DispId(6)] get; [DispId(6)] set; }

      [DispId(7)]
      string Proxy { [DispId(7)] set; }

      [DispId(8)]
      int Timeout { [DispId(8)] get; [DispId(8)] set; }

      [DispId(9)]
      bool KeepAlive { [DispId(9)] get; [DispId(9)] set; }

      [DispId(10)]
      bool Debug { [DispId(10)] get; [DispId(10)] set; }

      [DispId(11)]
      string UniqueId { [DispId(11)] get; [DispId(11)] set; }

      [DispId(12)]
      string LogPath { [DispId(12)] get; [DispId(12)] set; }

      [DispId(13)]
      string ContentType { [DispId(13)] get; [DispId(13)] set; }

      [DispId(14)]
      bool AutomaticDecompress { [DispId(14)] get; [DispId(14)] set; }

      [DispId(15)]
      bool AllowAutoRedirect { [DispId(15)] get; [DispId(15)] set; }

      [DispId(16)]
      void AddHeader(string strName, string strValue);

      [DispId(17)]
      void Start(bool bAsync);

      [DispId(18)]
      void Abort();

      [DispId(19)]
      Hashtable ResponseHeaders { [DispId(19)] get; }

      [DispId(20)]
      string ResponseURL { [DispId(20)] get; }

      [DispId(21)]
      string ResponseText { [DispId(21)] get; }

      [DispId(22)]
      int StatusCode { [DispId(22)] get; }

      [DispId(23)]
      void Dispose();
    }

    /// <summary>
    /// Its method names must match the class's event names for COM sinks to be wired, which a test
    /// checks.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid(CWebRequest.EventsId)]
    [ComVisible(true)]
    public interface __CWebRequest
    {
      [DispId(1)]
      void OnError(int ErrorNumber, string ErrorDescription);

      [DispId(2)]
      void OnResponseFinished(string strResponseURL, Hashtable dicHeaders, string strResponseText);

      [DispId(3)]
      void OnRedirect(string strResponseURL, Hashtable dicHeaders, string strRedirectURL);
    }
  }
}
