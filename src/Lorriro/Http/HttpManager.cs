/*
 * Makes HTTP helpers bound to a named timeout strategy: CreateWebService yields a function that
 * POSTs raw bytes and returns the response body, and CreateDownload yields one that streams a URL
 * into a local file and reports success as a bool. Both look up the timeout once, when the helper
 * is made, and share CreateRequest, which applies it to the wait for a response and to each stream
 * read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Lorriro.Http
{
    internal class HttpManager
    {
        private readonly Dictionary<string, int> _timeouts;

        public HttpManager(Dictionary<string, int> timeouts)
        {
            _timeouts = timeouts;
        }

        public Func<string, byte[], byte[]> CreateWebService(string strategyName)
        {
            // An unknown strategy name throws KeyNotFoundException here, when the helper is made,
            // not when it is later called.
            var timeout = _timeouts[strategyName];
            return (url, requestData) =>
            {
                // Nothing is caught in this helper: a failed connection, a timeout or an error
                // status surfaces as a WebException to the caller.
                var request = CreateRequest(url, timeout);
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestData, 0, requestData.Length);
                }
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    // The whole response body is collected in memory before it is returned.
                    responseStream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            };
        }

        public Func<string, string, CancellationToken, bool> CreateDownload(string strategyName)
        {
            var timeout = _timeouts[strategyName];
            // Every failure, such as an error status, a timeout or an unwritable path, ends in
            // false instead of an exception.
            return (url, localFile, token) =>
            {
                try
                {
                    using (var response = CreateRequest(url, timeout).GetResponse())
                    using (var responseStream = response.GetResponseStream())
                    using (var file = new FileStream(localFile, FileMode.Create))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is seen only between reads, so a stalled read still
                            // waits out ReadWriteTimeout; the partly written file is left on disk.
                            if (token.IsCancellationRequested)
                            {
                                return false;
                            }
                            file.Write(buffer, 0, read);
                        }
                        // A response without Content-Length reports -1 and any size is accepted;
                        // otherwise sizes must match, so 5000 bytes announced but 4096 written
                        // gives false.
                        return response.ContentLength < 0 || file.Length == response.ContentLength;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            };
        }

        /// <summary>
        /// WebRequest.Create returns an HttpWebRequest only for http and https URLs; another scheme
        /// makes the cast throw InvalidCastException, which the download helper turns into false.
        /// </summary>
        private static HttpWebRequest CreateRequest(string url, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            return request;
        }
    }
}
