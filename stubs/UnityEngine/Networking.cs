// Stand-in for UnityWebRequest (see the README), over HttpClient.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;

        public override bool isDone
        {
            get { return task.IsCompleted; }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private readonly string url;

        private UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri);
        }

        /// <summary>Seconds; 0 means no limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { task = Send() };
        }

        private async Task Send()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    if (timeout > 0)
                        client.Timeout = TimeSpan.FromSeconds(timeout);
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        responseCode = (long)response.StatusCode;
                        downloadHandler.text = await response.Content.ReadAsStringAsync();
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                        if (!response.IsSuccessStatusCode)
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
        }

        /// <summary>
        /// The body is empty, whereas Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
