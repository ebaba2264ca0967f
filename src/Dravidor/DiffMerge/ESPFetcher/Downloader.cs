/*
 * Opens HTTP response streams and builds text and byte downloads on top of them. OpenStream sends
 * a GET, or a POST when the endpoint carries a body. It follows 301 and 302 responses itself and
 * turns other HTTP error responses into exceptions that include the server's response text. The
 * returned stream closes the underlying response when it is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using MeldeTia.Tools;

public class HttpDownloader
{
    private class ResponseStream : StreamWrapper
    {
        private readonly WebResponse _response;

        public ResponseStream(WebResponse response) : base(response.GetResponseStream(), true)
        {
            _response = response;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if(disposing)
                _response.Close();
        }

        /// <summary>
        /// Reports the response's ContentLength, which WebResponse gives as -1 when the server sent
        /// none.
        /// </summary>
        public override long Length => _response.ContentLength;
    }
    
    public Stream OpenStream(EndpointConfig endpoint, IScopeProvider scope = null)
    {
        var url = endpoint.Name;

        for (int cnt = 0; ; cnt++)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            foreach (var header in endpoint.Headers.EnsureNotNull())
                request.Headers.Add(header.Name, header.Value);

            request.Timeout = endpoint.TimeoutMs;
            request.AllowAutoRedirect = true;
            
            // Registering Abort lets the scope cancel a request that is blocked waiting on the
            // server.
            if (scope != null)
                scope.BeginScope(request.Abort, false);

            // endpoint.Url, when set, is sent as the UTF-8 request body, with endpoint.Body as its
            // content type and JSON as the default.
            if (endpoint.Url != null)
            {
                request.Method = "POST";
                request.ContentType = endpoint.Body ?? "application/json";
                var buf = Encoding.UTF8.GetBytes(endpoint.Url);
                request.ContentLength = buf.Length;
                using (var str = request.GetRequestStream())
                    str.Write(buf, 0, buf.Length);
            }

            // cnt counts followed redirects: attempts 0 through 20 go ahead, and the attempt after
            // that throws.
            if (cnt > 20)
                throw new Exception("Too many redirects on " + url);

            try
            {
                return new ResponseStream(request.GetResponse());
            }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                
                // With no response (for example a timeout or a connection failure) there is
                // nothing to inspect, so the original exception propagates.
                if (resp == null)
                    throw;
                
                if (resp.StatusCode == HttpStatusCode.Found || resp.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    // The next iteration builds a fresh request for the redirect location,
                    // repeating the headers and any body.
                    url = resp.Headers["Location"];
                    continue;
                }

                using (var str = e.Response.GetResponseStream())
                    throw new Exception(e.Message + ": " + new StreamReader(str).ReadToEnd());
            }
        }
    }

    public string DownloadText(string url, Encoding encoding = null)
    {
        using (var stream = OpenStream(new EndpointConfig(url, null, new EndpointConfig.RequestHeader[0])))
        using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
            return reader.ReadToEnd();
    }
    
    /// <summary>
    /// Copies the response in 64 KiB chunks until Read returns 0, so it works when the length is
    /// unknown.
    /// </summary>
    public byte[] DownloadBytes(string url)
    {
        using (var stream = OpenStream(new EndpointConfig(url, null, new EndpointConfig.RequestHeader[0])))
        {
            MemoryStream rs = new MemoryStream();
            var buf = new byte[65536];
            while (true)
            {
                int r = stream.Read(buf, 0, buf.Length);
                if(r == 0)
                    break;
                rs.Write(buf, 0, r);
            }
            return rs.ToArray();
        }
    }
}
