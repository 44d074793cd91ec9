// Stand-in for the Unity engine: web requests (UnityWebRequest, WWW) done for real with System.Net.Http, and
// file:// from disk. The request runs in the background; a coroutine can yield it until it is done.
using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal Task m_Task;
        public bool isDone { get { return m_Task == null || m_Task.IsCompleted; } }
        /// <summary>
        /// Jumps from 0 to 1 when the task finishes, whereas Unity reports progress partway through
        /// a download.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }

        internal IEnumerator WaitUntilDone()
        {
            while (!isDone)
                yield return null;
        }
    }

    /// <summary>Yielded by a coroutine, it holds the coroutine while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() {}
    }

    internal static class HttpGet
    {
        static readonly HttpClient s_Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The file a file:// URL names, with any number of slashes before the path, as the engine reads it.</summary>
        internal static string LocalFile(string url)
        {
            string path = Uri.UnescapeDataString(url.Substring("file:".Length)).TrimStart('/');
            return Path.IsPathRooted(path) ? path : "/" + path;
        }

        /// <summary>The bytes at the URL; an error text instead when the request fails.</summary>
        internal static async Task<(byte[] data, string error, long code)> Fetch(string url)
        {
            try
            {
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    return File.Exists(LocalFile(url)) ? (File.ReadAllBytes(LocalFile(url)), null, 200L) : (null, "Cannot connect to destination host", 0L);
                Uri uri = new Uri(url);
                using (HttpResponseMessage response = await s_Client.GetAsync(uri).ConfigureAwait(false))
                {
                    byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return (data, response.IsSuccessStatusCode ? null : "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase, (long)response.StatusCode);
                }
            }
            catch (Exception e)
            {
                return (null, e is UriFormatException ? "Malformed URL" : "Cannot resolve destination host", 0L);
            }
        }
    }

    public class WWW : CustomYieldInstruction
    {
        readonly Task<(byte[] data, string error, long code)> m_Task;

        public string url { get; }

        public WWW(string url)
        {
            this.url = url;
            m_Task = HttpGet.Fetch(url);
        }

        public bool isDone { get { return m_Task.IsCompleted; } }
        public override bool keepWaiting { get { return !isDone; } }
        public string error { get { return isDone ? m_Task.Result.error : null; } }
        public byte[] bytes { get { return isDone ? m_Task.Result.data ?? new byte[0] : new byte[0]; } }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

        /// <summary>The sound at the URL; loading until the request is done.</summary>
        public AudioClip GetAudioClip(bool threeD, bool stream)
        {
            // Blocks the calling thread until the download ends, unlike Unity, which hands back a
            // clip at once and loads it afterwards.
            if (!isDone)
                m_Task.Wait();
            string file = Path.GetFileNameWithoutExtension(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? HttpGet.LocalFile(url) : Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            return AudioClip.FromFile(m_Task.Result.data, file, stream);
        }

        /// <summary>
        /// The audio type is ignored in this stub, while Unity uses it to choose how to decode the
        /// data.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) { return GetAudioClip(threeD, stream); }

        public static string EscapeURL(string s) { return s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+"); }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] m_Data;
        public byte[] data { get { return m_Data; } }
        public string text { get { return m_Data == null ? string.Empty : System.Text.Encoding.UTF8.GetString(m_Data); } }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.m_Task = HttpGet.Fetch(url).ContinueWith(t =>
            {
                (byte[] data, string failure, long code) = t.Result;
                downloadHandler.m_Data = data;
                error = failure;
                responseCode = code;
                result = failure == null ? Result.Success : (code != 0 ? Result.ProtocolError : Result.ConnectionError);
                isDone = true;
            });
            return operation;
        }

        public static string EscapeURL(string s) { return WWW.EscapeURL(s); }

        /// <summary>
        /// Releases nothing in this stub; in Unity, Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() {}
    }
}
