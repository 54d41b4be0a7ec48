/*
 * Builds one CWebRequest from the arguments and runs it synchronously. It prints the status and
 * final URL, then each response header, a blank line and the body. It exits with 1 on a usage
 * error or a failed request, and with 0 otherwise.
 */
using System;
using System.Collections;
using ZendeRel;

// Fetch URL [postdata]: a GET, or a POST of the data when given, through CWebRequest.
if (args.Length < 1)
{
  Console.Error.WriteLine("usage: Fetch URL [postdata]");
  return 1;
}
CWebRequest oReq = new CWebRequest();
oReq.Initialize(args[0]);
oReq.Method = args.Length > 1 ? "POST" : "GET";
// 30 000 ms bounds both the request and the wait inside synchronous Start.
oReq.Timeout = 30000;
if (args.Length > 1)
{
  oReq.PostData = args[1];
  oReq.ContentType = "application/x-www-form-urlencoded";
}
try
{
  oReq.Start(false);
}
catch (Exception ex)
{
  Console.Error.WriteLine(ex.Message);
  return 1;
}
Console.WriteLine(oReq.StatusCode + " " + oReq.ResponseURL);
foreach (DictionaryEntry header in oReq.ResponseHeaders)
  Console.WriteLine(header.Key + ": " + header.Value);
Console.WriteLine();
Console.Write(oReq.ResponseText);
oReq.Dispose();
return 0;
