/*
 * Sends one JSON request at a time to a fixed set of sync and auth endpoints and returns the
 * response body as text. Request checks the path and token and registers the request under a lock,
 * so Abort and Dispose can cancel it from another thread. It then writes the body and reads the
 * response, with size limits on both. Network failures become IOException, and non-2xx statuses
 * become CloudHttpException with the status and path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Fingertip
{
    internal sealed class CloudTransport : IDisposable
    {
        /// <summary>
        /// This is read once per process. A blank variable falls back to the built-in base.
        /// </summary>
        internal static readonly string Address = Environment.GetEnvironmentVariable("FINGERTIP_SYNC_URL") is string url && !string.IsNullOrWhiteSpace(url) ? url : "https://sync.example";
        private HttpWebRequest active;
        private bool disposed;
        private readonly object gate = new object();

        public string Request(string method, string path, string token, string body)
        {
            if (path != "/api/sync" && path != "/api/auth/login" && path != "/api/auth/register"
                && path != "/api/auth/logout" && path != "/api/auth/me" && path != "/api/health")
                throw new ArgumentException("不支持的云端接口。");
            // Control characters such as CR or LF would break the Authorization header line, so
            // they are rejected here.
            if (token != null && (token.Length > 4096 || token.Any(char.IsControl)))
                throw new ArgumentException("会话格式无效。");
            // This setting is process-wide and also affects other requests made in this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Address + path);
            request.Method = method; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            request.AllowAutoRedirect = false; request.Accept = "application/json";
            request.UserAgent = "FingertipToolbox/1"; request.KeepAlive = false;
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            // The request is registered only after its settings are applied and before any network
            // I/O. A second concurrent call fails instead of queuing.
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("CloudTransport");
                if (active != null) throw new InvalidOperationException("同步请求正在进行。");
                active = request;
            }
            Timer watchdog = null;
            try
            {
                // The per-operation 15 s timeouts do not cap the whole exchange, so this 20 s
                // timer aborts it. Abort surfaces as WebException and then as IOException.
                watchdog = new Timer(delegate { try { request.Abort(); } catch { } }, null, 20000, Timeout.Infinite);
                if (body != null)
                {
                    byte[] payload = CloudBundle.Utf8.GetBytes(body);
                    if (payload.Length > 16842752) throw new InvalidDataException("请求超过 16 MB。");
                    request.ContentType = "application/json; charset=utf-8"; request.ContentLength = payload.Length;
                    using (Stream output = request.GetRequestStream()) output.Write(payload, 0, payload.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    if (status < 200 || status >= 300) throw new CloudHttpException(status, path);
                    // ContentLength is -1 when the server sends no length, so the loop below
                    // enforces the same limit.
                    if (response.ContentLength > 16842752L) throw new InvalidDataException("云端响应过大。");
                    using (Stream input = response.GetResponseStream())
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[8192]; int read;
                        while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            if (buffer.Length + read > 16842752L) throw new InvalidDataException("云端响应过大。");
                            buffer.Write(chunk, 0, read);
                        }
                        // Decoding happens only after all chunks are read, so multi-byte
                        // characters split across chunk boundaries stay intact.
                        return CloudBundle.Utf8.GetString(buffer.ToArray());
                    }
                }
            }
            catch (WebException e)
            {
                HttpWebResponse http = e.Response as HttpWebResponse;
                if (http != null) { int status = (int)http.StatusCode; http.Close(); throw new CloudHttpException(status, path); }
                throw new IOException("网络不可用或请求超时；本地功能可继续使用。");
            }
            finally
            {
                if (watchdog != null) watchdog.Dispose();
                // Clears the slot only if it still holds this call's request.
                lock (gate) if (object.ReferenceEquals(active, request)) active = null;
            }
        }

        internal void Abort()
        {
            lock (gate) if (active != null) active.Abort();
        }

        public void Dispose()
        {
            lock (gate) { disposed = true; if (active != null) active.Abort(); }
        }
    }
}
