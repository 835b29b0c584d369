/*
 * Checks an access token with the My Obsarix web service and returns the decoded reply.
 * Authenticate sends one GET request carrying the token and a fixed caller name in the query
 * string. It deserializes the JSON body into MyObsarixAuthenticateResponse. Attributes map the
 * service's field names onto C# properties, including the nested organizations with their server
 * URL, folder and session id.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Net;

namespace RENNEDOR.Start.Models.RennedorCore
{
    public static class MyObsarixClient
    {
        /// <summary>
        /// The My Obsarix service; the environment variable MYOBSARIX_URL points it elsewhere.
        /// </summary>
        public static string MyObsarixUrl => Environment.GetEnvironmentVariable("MYOBSARIX_URL") ?? "https://myapi.obsarix.com/";
        /// <summary>
        /// Sent as the caller query parameter on every authentication request.
        /// </summary>
        public const string Caller = "RENNEDOR.start";

        public static async Task<MyObsarixAuthenticateResponse> Authenticate(string accessToken)
        {
            // A new WebClient is created for each call and disposed when the method finishes.
            using var wc = new WebClient();
            // The base URL is read again on each call and must end with '/', because the path is
            // appended to it directly.
            string authenticateUrl = MyObsarixUrl + "api/user/authenticate/";
            // A non-success HTTP status surfaces as a WebException from DownloadStringTaskAsync;
            // nothing in this method catches it.
            var responseJson = await wc.DownloadStringTaskAsync(authenticateUrl + "?accessToken=" + accessToken + "&caller=" + Caller);
            // A body of JSON null gives a null result, and fields missing from the JSON keep their
            // defaults, so a missing is_paid_for reads as false.
            return JsonConvert.DeserializeObject<MyObsarixAuthenticateResponse>(responseJson);
        }

        public class MyObsarixAuthenticateResponse
        {
            [JsonProperty(PropertyName = "status")]
            public string Status { get; set; }
            [JsonProperty(PropertyName = "full_name")]
            public string FullName { get; set; }
            [JsonProperty(PropertyName = "email")]
            public string Email { get; set; }
            [JsonProperty(PropertyName = "is_paid_for")]
            public bool IsPaidFor { get; set; }
            [JsonProperty(PropertyName = "organizations")]
            public Organization[] Organizations { get; set; }

            public class Organization
            {
                [JsonProperty(PropertyName = "Name")]
                public string Name { get; set; }
                /// <summary>
                /// Each organization carries its own server URL and session id, so one token can
                /// lead to several servers.
                /// </summary>
                [JsonProperty(PropertyName = "rennedorCoreUrl")]
                public string RennedorCoreUrl { get; set; }
                [JsonProperty(PropertyName = "folder")]
                public string Folder { get; set; }
                [JsonProperty(PropertyName = "sessionId")]
                public string SessionId { get; set; }
            }
        }
    }
}
