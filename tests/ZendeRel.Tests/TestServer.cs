/*
 * A loopback HTTP server for tests. The constructor starts listening on a free port and launches
 * an accept loop. Each connection gets its own task, which reads until the headers and
 * Content-Length body bytes have arrived, stores the request, sends the callback's reply and then
 * watches for the client to close. LastRequest and ClientClosed are shared by all connection
 * tasks. Dispose stops the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRel.Tests
{
  // A small HTTP server on 127.0.0.1 for the tests: each request is answered with what m_Reply makes of it.
  internal sealed class TestServer : IDisposable
  {
    /// <summary>
    /// Port 0 lets the system pick a free port, which Url reads back.
    /// </summary>
    private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Func<string, byte[]> m_Reply;

    // The request line, headers and body of the last request.
    public string LastRequest = "";

    // Set when a client closes its connection after the reply.
    public readonly ManualResetEventSlim ClientClosed = new ManualResetEventSlim();

    public TestServer(Func<string, byte[]> reply)
    {
      this.m_Reply = reply;
      // The listener must be started before Url is read, since the port is assigned only once
      // listening begins.
      this.m_Listener.Start();
      Task.Run(this.Serve);
    }

    public string Url
    {
      get { return "http://127.0.0.1:" + ((IPEndPoint) this.m_Listener.LocalEndpoint).Port; }
    }

    public static byte[] Response(string status, string headers, byte[] body)
    {
      // Content-Length and Connection: close are always appended, so non-empty headers must end
      // with "\r\n".
      byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
      return head.Concat(body).ToArray();
    }

    public static byte[] Response(string status, string headers, string body)
    {
      return Response(status, headers, Encoding.UTF8.GetBytes(body));
    }

    private async Task Serve()
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = await this.m_Listener.AcceptTcpClientAsync();
        }
        catch (Exception)
        {
          // Accepting throws once Dispose stops the listener, and returning here ends the loop.
          return;
        }
        _ = Task.Run(() => this.Answer(client));
      }
    }

    private void Answer(TcpClient client)
    {
      using (client)
      {
        try
        {
          NetworkStream stream = client.GetStream();
          stream.ReadTimeout = 5000;
          MemoryStream data = new MemoryStream();
          byte[] buffer = new byte[8192];
          string text;
          // This reads until a blank line ends the headers and the data covers the body too. For
          // example, with "\r\n\r\n" at index 100 and Content-Length 5, it waits for 109 bytes.
          while ((text = Encoding.ASCII.GetString(data.ToArray())).IndexOf("\r\n\r\n") < 0 || data.Length < text.IndexOf("\r\n\r\n") + 4 + ContentLength(text))
          {
            int n = stream.Read(buffer, 0, buffer.Length);
            // If the client closes early, nothing is replied and LastRequest is left unchanged.
            if (n == 0)
              return;
            data.Write(buffer, 0, n);
          }
          this.LastRequest = Encoding.UTF8.GetString(data.ToArray());
          byte[] reply = this.m_Reply(this.LastRequest);
          stream.Write(reply, 0, reply.Length);
          // A read of 0 bytes means the client closed. A 5-second timeout throws into the empty
          // catch instead, leaving ClientClosed unset.
          if (stream.Read(buffer, 0, buffer.Length) == 0)
            this.ClientClosed.Set();
        }
        catch (Exception)
        {
        }
      }
    }

    private static int ContentLength(string text)
    {
      // The Multiline option lets ^ match any line start. With no such header, no body is awaited.
      Match match = Regex.Match(text, @"^Content-Length: *(\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
      return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    public void Dispose()
    {
      this.m_Listener.Stop();
    }
  }
}
