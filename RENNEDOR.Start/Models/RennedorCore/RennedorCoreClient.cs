using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models.RennedorCore
{
    /// <summary>
    /// RENNEDOR.core client class - provides convenient wrapper methods for interacting with the RENNEDOR.core server API
    /// </summary>
    public class RennedorCoreClient
    {
        #region .ctor
        /// <summary>
        /// Creates a new RennedorCoreClient object for the specified user and session. However, if a session id is suplied,
        /// username and password are ignored
        /// </summary>
        /// <param name="rennedorCoreUrl">URL of the server</param>
        /// <param name="username">Username for authentication</param>
        /// <param name="password">Password for authentication</param>
        /// <param name="sessionId">Session id</param>
        public RennedorCoreClient(string rennedorCoreUrl, string username, string password, string sessionId)
        {
            ServerUrl = rennedorCoreUrl;

            if (!ServerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !ServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                ServerUrl = "http://" + ServerUrl;
            }

            if (!ServerUrl.EndsWith("/")) ServerUrl += "/";

            if (!string.IsNullOrEmpty(sessionId))
            {
                // session has been supplied explicitly, don't create a new session
                RennedorCoreSessionId = sessionId;
            }
            else
            {
                // The credentials are kept even when the login fails, so that the job they start
                // fails with "Login failed" and can be retried with them.
                Username = username;
                Password = password;
                var rennedorCoreResponse = Authenticate(username, password, "RENNEDOR.start");

                if (rennedorCoreResponse.Success)
                    RennedorCoreSessionId = rennedorCoreResponse.SessionId;
            }
        }
        #endregion .ctor
        #region properties
        /// <summary>
        /// Gets the URL of the current server
        /// </summary>
        public string ServerUrl { get; internal set; }
        /// <summary>
        /// Gets/sets the current session id
        /// </summary>
        public string RennedorCoreSessionId { get; set; }
        /// <summary>
        /// Gets/sets username for the current session
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Gets/sets password for the current session
        /// </summary>
        public string Password { get; set; }
        #endregion  properties
        #region public methods
        /// <summary>
        /// Retrieves the upload status, response is string <see cref="UploadResponse.UploadStatus"/>
        /// </summary>
        /// <param name="id">The upload id obtained from <see cref="UploadResponse.Id"/> when upload header was created</param>
        /// <returns></returns>
        public async Task<string> GetUploadStatus(int id)
        {
            ThrowIfNotSignedIn();
            string serviceUrl = ServerUrl + "transfer/Upload/" + id.ToString();
            using (WebClient client = new WebClient())
            {
                client.UseDefaultCredentials = true;
                client.QueryString.Add("sessionId", RennedorCoreSessionId);
                client.Encoding = System.Text.Encoding.UTF8;
                
                var result= await client.DownloadStringTaskAsync(serviceUrl);
                return JToken.Parse(result).ToString(Formatting.Indented);
            }
        }
        /// <summary>
        /// Uploads the header (required before upload start)
        /// </summary>
        /// <param name="uploadModel">The model consisting of root path and files</param>
        public async Task<UploadResponse> UploadHeader(UploadHeaderModel uploadModel)
        {
            ThrowIfNotSignedIn();
            using (var client = new WebClient())
            {
                client.UseDefaultCredentials = true;
                client.QueryString.Add("sessionId", RennedorCoreSessionId);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                try
                {
                    var json = JsonConvert.SerializeObject(uploadModel);
                    var result = await client.UploadStringTaskAsync(new Uri(ServerUrl + "transfer/Upload"), "POST", json);
                    return JsonConvert.DeserializeObject<UploadResponse>(result);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Uploads a file to an Opened upload request.
        /// </summary>
        /// <remarks>
        /// You need to opene an upload request using the <see cref="UploadHeader(UploadHeaderModel)"/> before using this.
        /// </remarks>
        /// <param name="uploadId">The upload request id</param>
        /// <param name="uploadType">If a direct upload will take place (Azure, AWS/S3)</param>
        /// <param name="relativePath">The path to save the file</param>
        /// <param name="stream">The stream to read the file from</param>
        /// <param name="progressHandler">Progress handler</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task UploadFile(int uploadId, UploadResponse.UploadTypeEnum? uploadType, string uploadUrl, string relativePath, Stream stream, EventHandler<HttpProgressEventArgs> progressHandler, CancellationToken cancellationToken)
        {
            var httpProgressHandler = new ProgressMessageHandler();
            if (progressHandler != null) httpProgressHandler.HttpSendProgress += progressHandler;

            HttpMessageHandler handler = new HttpClientHandler()
            {
                UseDefaultCredentials = true
            };
            httpProgressHandler.InnerHandler = handler;

            var directUpload = !string.IsNullOrEmpty(uploadUrl);

            using (var client = new HttpClient(httpProgressHandler))
            {
                client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                client.DefaultRequestHeaders.Add("Keep-Alive", "3600");
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                if (string.IsNullOrEmpty(uploadUrl))
                {
                    uploadUrl = $"{ServerUrl}transfer/Upload/{uploadId}?sessionId={RennedorCoreSessionId}&path={WebUtility.UrlEncode(relativePath)}";
                }
                var uri = new Uri(uploadUrl);

                // read from the filesystem in 1MB chunks
                var bufferSize = Convert.ToInt32(Math.Clamp(stream.Length, 1, 1024 * 1024));
                using (var streamContent = new StreamContent(stream, bufferSize))
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        content.Add(streamContent, "file", WebUtility.UrlEncode(relativePath.Split('/').Last()));

                        HttpResponseMessage resp;
                        if (directUpload)
                        {
                            if (uploadType.HasValue && uploadType == UploadResponse.UploadTypeEnum.Azure)
                            {
                                client.DefaultRequestHeaders.Add("x-ms-blob-type", "BlockBlob");
                            }
                            resp = await client.PutAsync(uri, streamContent, cancellationToken);
                        }
                        else
                        {
                            content.Headers.ContentLength = null;
                            resp = await client.PostAsync(uri, content, cancellationToken);
                        }
                        resp.EnsureSuccessStatusCode();
                    }
                }
            }
        }
        /// <summary>
        /// Downloads a file from the RENNEDOR.core <c>transfer/Download</c> request.
        /// </summary>
        public async Task DownloadFile(string slidePath, string relativeFilePath, string localSavePath, IProgress<long> progress, CancellationToken cancellationToken)
        {
            ThrowIfNotSignedIn();
            string downloadUrl = $"{ServerUrl}transfer/Download?sessionId={RennedorCoreSessionId}&image={WebUtility.UrlEncode(slidePath)}&path={WebUtility.UrlEncode(relativeFilePath)}";
            string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(localSavePath) ? "." : localSavePath);
            string baseWithSeparator = baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
            string targetFilePath = Path.GetFullPath(Path.Combine(baseDirectory, relativeFilePath));
            if (!targetFilePath.StartsWith(baseWithSeparator, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The file path lies outside the download folder: " + relativeFilePath);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
            HttpMessageHandler handler = new HttpClientHandler()
            {
                UseDefaultCredentials = true
            };
            var httpProgressHandler = new ProgressMessageHandler
            {
                InnerHandler = handler
            };
            using (var client = new HttpClient(httpProgressHandler))
            {
                client.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                client.DefaultRequestHeaders.Add("Keep-Alive", "3600");
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                using (var response = client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    response.EnsureSuccessStatusCode();
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        using (var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            long totalRead = 0;
                            var buffer = new byte[8192];
                            var isMoreToRead = true;
                            do
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                cancellationToken.ThrowIfCancellationRequested();
                                if (read == 0)
                                    break;
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                progress?.Report(totalRead);
                            }
                            while (isMoreToRead);
                        }
                    }
                }
            }
        }

        public async Task<FileInfo[]> GetFilenames(string path)
        {
            ThrowIfNotSignedIn();
            string serviceUrl = ServerUrl + "api/json/GetFilenames";
            using (WebClient client = new WebClient())
            {
                client.UseDefaultCredentials = true;
                client.QueryString.Add("sessionID", RennedorCoreSessionId);
                client.QueryString.Add("pathOrUid", path);
                client.Encoding = System.Text.Encoding.UTF8;
                var stringResults = await client.DownloadStringTaskAsync(serviceUrl);
                return ParseJson<FileInfo[]>(stringResults);
            }
        }
        #endregion public methods
        #region private methods
        private void ThrowIfNotSignedIn()
        {
            if (string.IsNullOrEmpty(RennedorCoreSessionId))
                throw new Exception("Login failed");
        }

        /// <summary>
        /// Authenticates user with the RENNEDOR.core server and obtains the session ID
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="caller">Name of the calling application. This will be visible in the session log</param>
        /// <returns>Session object, you can obtain the session id by accessing this object's <c>Id</c> property</returns>
        private AuthenticateResponse Authenticate(string username, string password, string caller)
        {
            string serviceUrl = ServerUrl + "api/json/Authenticate";

            using (var client = new WebClient())
            {
                client.UseDefaultCredentials = true;
                client.QueryString.Add("username", username);
                client.QueryString.Add("password", password);
                client.QueryString.Add("caller", caller);
                client.Encoding = System.Text.Encoding.UTF8;
                string stringResults = client.DownloadString(serviceUrl);
                return ParseJson<AuthenticateResponse>(stringResults);
            }
        }

        /// <summary>
        /// Deserializes JSON result string of Obsarix.RENNEDOR.core web service to a typed value.
        /// </summary>
        /// <typeparam name="T">Type to deserialize to</typeparam>
        /// <param name="json">JSON string to be deserialized</param>
        /// <returns>JSON-deserialize typed object or default(T) on empty input</returns>
        private T ParseJson<T>(String json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return json.StartsWith("{\"d\"") ?
                JsonConvert.DeserializeObject<JsonResponseWrapper<T>>(json).D :
                JsonConvert.DeserializeObject<T>(json);
        }
        #endregion
        #region internal classes
        public class JsonResponseWrapper<T>
        {
            [JsonProperty(PropertyName = "d")]
            public T D { get; set; }
        }
        #endregion internal classes
    }
}
