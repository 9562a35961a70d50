// Stand-in for Unity's web requests (UnityEngine.Networking, WWWForm) over HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
        /// <summary>
        /// Unity's WWWForm does not override ToString, while this one joins the fields as unescaped
        /// key=value pairs separated by '&amp;'.
        /// </summary>
        public override string ToString() => string.Join("&", fields.Select(f => f.Key + "=" + f.Value));
    }
}

namespace UnityEngine.Networking
{
    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] data) => ValidateCertificate(data);
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone { get => task.IsCompleted; internal set { } }
    }

    public class UnityWebRequest : IDisposable
    {
        private string url;
        private WWWForm form;
        public int timeout;
        public CertificateHandler certificateHandler;
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };
        public static UnityWebRequest Post(string uri, WWWForm postData) => new UnityWebRequest { url = uri, form = postData };

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        private async Task Send()
        {
            var handler = new HttpClientHandler();
            if (certificateHandler != null)
                handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) => certificateHandler.Validate(cert?.RawData);
            using var client = new HttpClient(handler);
            // With timeout 0 Unity waits without limit, but here HttpClient then keeps its default
            // timeout of 100 seconds.
            if (timeout > 0) client.Timeout = TimeSpan.FromSeconds(timeout);
            try
            {
                using HttpResponseMessage resp = form == null
                    ? await client.GetAsync(url)
                    : await client.PostAsync(url, new FormUrlEncodedContent(form.fields));
                downloadHandler.data = await resp.Content.ReadAsByteArrayAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    isHttpError = true;
                    error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e is TaskCanceledException ? "Request timeout" : e.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's releases the request's native
        /// resources and handlers.
        /// </summary>
        public void Dispose() { }
    }
}
