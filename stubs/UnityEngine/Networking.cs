// Stand-in for UnityEngine.Networking.UnityWebRequest as the viewer calls it (reading a local file or
// file:// URL into a DownloadHandlerBuffer): local files are read for real; there is no network here,
// so any other URL ends with an error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : System.Text.Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress => isDone ? 1f : 0f;
        public int timeout { get; set; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = url;
                if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile) path = u.LocalPath;
                else if (u != null && !u.IsFile) throw new IOException("no network access: " + url);
                var bytes = File.ReadAllBytes(path);
                if (downloadHandler != null) downloadHandler.m_Data = bytes;
                result = Result.Success; responseCode = 200;
            }
            catch (Exception e) { error = e.Message; result = Result.ConnectionError; }
            if (downloadHandler != null) downloadHandler.isDone = true;
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        public void Abort() { isDone = true; error = "Request aborted"; }
        public void Dispose() { }
    }
}
