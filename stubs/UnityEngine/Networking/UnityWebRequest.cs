// Stand-in for UnityEngine.Networking.UnityWebRequest (not Unity's code): real HTTP through HttpClient, only to the
// loopback addresses that STANDIN_HOSTS maps host names to ("discord.com=127.0.0.1:7700;..."); any other host fails
// at once as on a machine without network. The frame loop marks a request done once its response has arrived.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;

        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);

        public bool isDone { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data => m_Data;

        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Data = data;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }

        public UnityWebRequest webRequest { get; internal set; }

        internal override bool PollDone() => webRequest.PollResponse();
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        sealed class Response
        {
            public long Code;
            public byte[] Body;
            public string Error;
            public Result Result;
        }

        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Task<Response> m_Task;
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Op;
        bool m_Sent;

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => m_Op != null && m_Op.isDone;

        public void SetRequestHeader(string name, string value)
        {
            if (m_Sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            }
            m_RequestHeaders[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent and its state cannot be changed");
            }
            m_Sent = true;
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            m_Task = Start();
            m_Op.Track();
            return m_Op;
        }

        public void Dispose()
        {
            m_Cancel?.Cancel();
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
        }

        // Called by the frame loop: once the response task has finished, its results become visible.
        internal bool PollResponse()
        {
            if (m_Task == null || !m_Task.IsCompleted)
            {
                return false;
            }
            Response r = m_Task.IsCompletedSuccessfully
                ? m_Task.Result
                : new Response { Error = "Unknown Error", Result = Result.ConnectionError };
            responseCode = r.Code;
            error = r.Error;
            result = r.Result;
            if (downloadHandler != null)
            {
                downloadHandler.m_Data = r.Body ?? new byte[0];
                downloadHandler.isDone = true;
            }
            return true;
        }

        // host name -> loopback "host:port", from STANDIN_HOSTS.
        static Dictionary<string, string> HostMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string env = Environment.GetEnvironmentVariable("STANDIN_HOSTS");
            if (string.IsNullOrEmpty(env))
            {
                return map;
            }
            foreach (string entry in env.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0)
                {
                    map[entry.Substring(0, eq).Trim()] = entry.Substring(eq + 1).Trim();
                }
            }
            return map;
        }

        static bool IsLoopback(string hostPort)
        {
            string host = hostPort;
            if (host.StartsWith("["))
            {
                host = host.Substring(1, Math.Max(0, host.IndexOf(']') - 1));
            }
            else if (host.Contains(':'))
            {
                host = host.Substring(0, host.LastIndexOf(':'));
            }
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IPAddress.TryParse(host, out IPAddress ip) && IPAddress.IsLoopback(ip);
        }

        Task<Response> Start()
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                return Task.FromResult(new Response { Error = "Cannot resolve destination host", Result = Result.ConnectionError });
            }
            Dictionary<string, string> map = HostMap();
            if (!map.TryGetValue(uri.Host, out string target) || !IsLoopback(target))
            {
                return Task.FromResult(new Response { Error = "Cannot resolve destination host", Result = Result.ConnectionError });
            }
            Uri to = new Uri("http://" + target + uri.PathAndQuery);
            HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), to);
            msg.Headers.Host = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
            if (uploadHandler != null && uploadHandler.data != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data);
                string ct = uploadHandler.contentType ?? "application/octet-stream";
                msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ct);
            }
            foreach (KeyValuePair<string, string> h in m_RequestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (msg.Content != null)
                    {
                        msg.Content.Headers.Remove("Content-Type");
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                    }
                    continue;
                }
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                {
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            CancellationToken token = m_Cancel.Token;
            return Task.Run(() => Send(msg, token));
        }

        static async Task<Response> Send(HttpRequestMessage msg, CancellationToken token)
        {
            Response r = new Response();
            try
            {
                using (HttpResponseMessage resp = await s_Client.SendAsync(msg, token).ConfigureAwait(false))
                {
                    r.Code = (long)resp.StatusCode;
                    r.Body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (r.Code >= 400)
                    {
                        r.Result = Result.ProtocolError;
                        r.Error = "HTTP/1.1 " + r.Code + " " + resp.ReasonPhrase;
                    }
                    else
                    {
                        r.Result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                r.Code = 0;
                r.Body = null;
                r.Error = "Request timeout";
                r.Result = Result.ConnectionError;
            }
            catch (HttpRequestException ex) when (ex.InnerException is SocketException)
            {
                r.Code = 0;
                r.Error = "Cannot connect to destination host";
                r.Result = Result.ConnectionError;
            }
            catch (Exception)
            {
                r.Code = 0;
                r.Error = "Cannot connect to destination host";
                r.Result = Result.ConnectionError;
            }
            finally
            {
                msg.Dispose();
            }
            return r;
        }
    }
}
