// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>HTTP requests with HttpWebRequest, sending and keeping the connection's cookies.</summary>
    public static class WebUtil
    {
        /// <summary>The answer of one request, read completely.</summary>
        public class ResponseData : IDisposable
        {
            public HttpStatusCode StatusCode { get; internal set; }
            public string ContentType { get; internal set; }
            public string ContentString { get; internal set; }
            public Uri ResponseUri { get; internal set; }
            public WebHeaderCollection Headers { get; internal set; }
            public List<CookieData> Cookies { get; internal set; }
            /// <summary>A 2xx status (and no HTML page when HTML answers count as errors).</summary>
            public bool IsSuccessful { get; internal set; }

            public void Dispose() { }
        }

        public class PingResult
        {
            public bool Ok;
            public int Prio;
            public string Url;
            public HttpStatusCode StatusCode;
        }

        /// <summary>
        /// Sends <paramref name="method"/> (POST when <paramref name="postData"/> is given) with the cookies of
        /// <paramref name="connection"/>; the answer's cookies go back to the connection.
        /// <paramref name="setContext"/> adds the connection's sap-client when the URL has none;
        /// <paramref name="handleHtmlResponses"/> counts an HTML answer as unsuccessful;
        /// <paramref name="loadFullyFromServer"/> bypasses caches; <paramref name="secureSend"/> refuses a non-https URL.
        /// <paramref name="setLogonUiContextToUseOnSilentWindow"/> and <paramref name="isSapLogoff"/> change nothing here
        /// (the stand-in has no logon window). A 4xx/5xx answer comes back unsuccessful; no answer at all throws the WebException.
        /// </summary>
        public static async Task<ResponseData> SendHttpRequestAsync(string url, Connection connection, string method,
            bool setContext = false, string postData = null, bool acceptXml = false, int timeout = 100000,
            bool setLogonUiContextToUseOnSilentWindow = false, bool secureSend = false, bool loadFullyFromServer = false,
            bool handleHtmlResponses = false, CancellationToken? ct = null, bool followRedirects = true, bool isSapLogoff = false)
        {
            if (setContext && connection != null && connection.Client.IsSet() && url.IndexOf("sap-client=", StringComparison.OrdinalIgnoreCase) < 0)
                url += (url.Contains("?") ? "&" : "?") + "sap-client=" + Uri.EscapeDataString(connection.Client);
            Uri uri = new Uri(url);
            if (secureSend && uri.Scheme != Uri.UriSchemeHttps)
                throw new WebException("Secure send refused for " + url);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = postData != null && method == "GET" ? "POST" : method;
            request.Timeout = timeout;
            request.AllowAutoRedirect = followRedirects;
            // The cookies are taken now, as the request is made (Mono writes the headers later, when
            // the caller may already have expired them); the connection stores the answer's cookies.
            CookieContainer store = connection != null ? connection.GetCookieContainer(uri) : null;
            request.CookieContainer = new CookieContainer();
            if (store != null) foreach (Cookie c in store.GetCookies(uri)) request.CookieContainer.Add(uri, new Cookie(c.Name, c.Value));
            if (acceptXml)
                request.Accept = "application/xml, text/xml";
            if (loadFullyFromServer)
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            Log.Verbose("HTTP " + request.Method + " " + url);

            using ((ct ?? CancellationToken.None).Register(() => request.Abort()))
            {
                if (postData != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(postData);
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream s = await request.GetRequestStreamAsync())
                        await s.WriteAsync(body, 0, body.Length);
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)await request.GetResponseAsync();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }
                catch (WebException e) when ((ct ?? CancellationToken.None).IsCancellationRequested)
                {
                    throw new OperationCanceledException("Request cancelled: " + url, e);
                }
                using (response)
                {
                    if (connection != null)
                        connection.UpdateCookieStoreFromResponse(uri, response);
                    return await ReadResponse(response, handleHtmlResponses);
                }
            }
        }

        /// <summary>The same request, sent with the active primary connection of <paramref name="runtime"/>, waiting for the answer.</summary>
        public static ResponseData SendHttpRequest(string url, Runtime runtime, string method, bool setContext = false,
            string postData = null, bool acceptXml = false, int timeout = 100000, bool setLogonUiContextToUseOnSilentWindow = false)
        {
            Connection connection = runtime != null ? runtime.ActivePrimaryConnection() : null;
            return SendHttpRequestAsync(url, connection, method, setContext, postData, acceptXml, timeout,
                setLogonUiContextToUseOnSilentWindow).GetAwaiter().GetResult();
        }

        /// <summary>True when a HEAD request (GET when <paramref name="useGet"/>) to the URL is answered with 2xx.</summary>
        public static bool IsWebResourceAvailable(string url, Runtime runtime, bool useGet, int timeout)
        {
            try
            {
                using (ResponseData data = SendHttpRequest(url, runtime, useGet ? "GET" : "HEAD", false, null, false, timeout))
                    return data.IsSuccessful;
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Not available: " + url);
                return false;
            }
        }

        /// <summary>GETs <paramref name="url"/> with the client and reports whether it answered 2xx, with the priority given.</summary>
        public static async Task<PingResult> Ping(HttpClient httpClient, string host, string url, int prio)
        {
            var result = new PingResult { Prio = prio, Url = url };
            try
            {
                using (HttpResponseMessage answer = await httpClient.GetAsync(url))
                {
                    result.StatusCode = answer.StatusCode;
                    // reachable: the service answered, even if only with a logon demand (the ping sends no cookies)
                    result.Ok = answer.IsSuccessStatusCode || answer.StatusCode == HttpStatusCode.Unauthorized;
                }
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Ping of " + host + " failed: " + url);
            }
            return result;
        }

        public static bool IsValidXml(ResponseData response)
        {
            if (response == null || !response.ContentString.IsSet())
                return false;
            try
            {
                new XmlDocument().LoadXml(response.ContentString);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>Traces the body of the answer a WebException carries (as an error when <paramref name="asError"/>).</summary>
        public static void LogBodyOfWebException(WebException wex, bool asError = false)
        {
            var response = wex != null ? wex.Response as HttpWebResponse : null;
            if (response == null)
                return;
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string text = "HTTP " + (int)response.StatusCode + " body: " + reader.ReadToEnd();
                    if (asError) Log.Error(text); else Log.Warn(text);
                }
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Body of the web exception not readable");
            }
        }

        /// <summary>GETs the screen tags of <paramref name="program"/> (program_name=, screen_number= when given) from the service URL; the answer text, or null.</summary>
        public static async Task<string> RequestTagInfo(string program, string screen, string url, Connection connection)
        {
            url += (url.Contains("?") ? "&" : "?") + "program_name=" + Uri.EscapeDataString(program ?? "");
            if (screen.IsSet())
                url += "&screen_number=" + Uri.EscapeDataString(screen);
            using (ResponseData data = await SendHttpRequestAsync(url, connection, "GET", false, null, true))
                return data.IsSuccessful ? data.ContentString : null;
        }

        private static async Task<ResponseData> ReadResponse(HttpWebResponse response, bool handleHtmlResponses)
        {
            string content;
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (response.CharacterSet.IsSet())
                    encoding = Encoding.GetEncoding(response.CharacterSet);
            }
            catch (ArgumentException) { }
            using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                content = await reader.ReadToEndAsync();

            var cookies = new List<CookieData>();
            foreach (Cookie cookie in response.Cookies)
                cookies.Add(new CookieData(response.ResponseUri, cookie, response.Headers[HttpResponseHeader.SetCookie]));
            int status = (int)response.StatusCode;
            bool isHtml = (response.ContentType ?? "").IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0;
            return new ResponseData
            {
                StatusCode = response.StatusCode,
                ContentType = response.ContentType,
                ContentString = content,
                ResponseUri = response.ResponseUri,
                Headers = response.Headers,
                Cookies = cookies,
                IsSuccessful = status >= 200 && status < 300 && !(handleHtmlResponses && isHtml),
            };
        }
    }
}
