// Stand-in for the Unity engine: UnityWebRequest.Get, a real GET for http(s); other schemes answer an error.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient();
        private readonly string m_url;

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
        }

        private UnityWebRequest(string url)
        {
            m_url = url;
        }

        public Result result { get; private set; }

        public string error { get; private set; }

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation(Task.Run(Send));
        }

        private async Task Send()
        {
            if (!m_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !m_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }

            try
            {
                using (HttpResponseMessage response = await s_client.GetAsync(m_url).ConfigureAwait(false))
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                        result = Result.Success;
                    else
                        Fail(Result.ProtocolError, "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase);
                }
            }
            catch (Exception ex)
            {
                Fail(Result.ConnectionError, ex.Message);
            }
        }

        private void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }

        /// <summary>
        /// This body is empty in the stub, while Unity's Dispose releases the request's native
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        private readonly Task m_task;

        internal UnityWebRequestAsyncOperation(Task task)
        {
            m_task = task;
        }

        public bool isDone => m_task.IsCompleted;
    }

    public sealed class DownloadHandler
    {
        public string text { get; internal set; } = string.Empty;
    }
}
