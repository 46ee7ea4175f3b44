/*
 * Wraps the cloud server's HTTP calls in blocking methods and, when asked, creates the SocketIO
 * that carries relayed requests. The constructor fixes two base addresses and one HttpClient,
 * which share a proxy. Each call builds its URL from one of those bases and goes through Request
 * and then Send. Those two add the bearer token and turn transport errors and non-success statuses
 * into exceptions that name the method and URL. DownloadFile skips Request and streams the body
 * straight to disk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace ServerApi
{
    /// <summary>
    /// Client of the cloud server. Registration, app info, versions and feedback go to the base
    /// URL; pairing and the socket go to the IDMP server address, or to the base URL when none is
    /// set. The calls block and throw on any failure.
    /// </summary>
    public class Api
    {
        private readonly string _baseUrl;
        private readonly string _idmpUrl;
        private readonly string _token;
        private readonly HttpClient _http;

        public SocketIO SocketIO { get; }

        /// <param name="autoReconnect">Lets the socket reconnect by itself after a drop while auto-connect is on.</param>
        public Api(string idmpServerAddress, string baseUrl, ServerType serverType, string token, ProxyConfig proxy, bool autoReconnect, string deviceId = null, bool useSocket = false)
        {
            _baseUrl = (string.IsNullOrEmpty(baseUrl) ? GetServerUrl(serverType) : baseUrl).TrimEnd('/');
            // An empty IDMP address falls back to the already-trimmed base URL, so pairing and the
            // socket then go to the same server as registration.
            _idmpUrl = string.IsNullOrEmpty(idmpServerAddress) ? _baseUrl : idmpServerAddress.TrimEnd('/');
            _token = token;

            IWebProxy webProxy = Utilities.Utils.GetProxy(proxy);
            // One handler and one client serve every call of this Api, so the proxy chosen here
            // holds for all of them.
            var handler = new HttpClientHandler();
            if (webProxy != null)
            {
                handler.Proxy = webProxy;
            }
            _http = new HttpClient(handler);

            if (useSocket)
            {
                var socketUri = new UriBuilder(_idmpUrl + "/socket");
                socketUri.Scheme = socketUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
                SocketIO = new SocketIO(socketUri.Uri, token, webProxy, autoReconnect, deviceId);
            }
        }

        /// <summary>
        /// Registers this PC. Each call gets a new AppID and token.
        /// </summary>
        public InitResponse InitRequest(string appVersion)
        {
            var response = JsonConvert.DeserializeObject<InitResponse>(Request(HttpMethod.Post, _baseUrl + "/api/pc/register", new { AppVersion = appVersion }));
            // An empty body deserializes to null, and the null-conditional sends that case and an
            // empty token to the same exception.
            if (string.IsNullOrEmpty(response?.Token))
            {
                throw new Exception("The server registered this PC without giving a token.");
            }
            return response;
        }

        public void SendApplicationInfo(string version)
        {
            Request(HttpMethod.Post, _baseUrl + "/api/pc/info", new { Version = version, PcName = Environment.MachineName });
        }

        /// <summary>
        /// Returns null when no phone has been paired with this PC.
        /// </summary>
        public Device? GetLastPairedDevice()
        {
            // An empty body means no device. Any other body must be a Device object, or
            // deserialization throws.
            string json = Request(HttpMethod.Get, _idmpUrl + "/api/pairing/last");
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<Device>(json);
        }

        /// <summary>
        /// Returns a one-time pairing link, which the phone opens by scanning it as a QR code.
        /// </summary>
        public string GetNewQrCode()
        {
            // The POST carries no body, so Request sends no content. A null reply object and an
            // empty Link both end in the exception below.
            string link = JsonConvert.DeserializeObject<QrCodeResponse>(Request(HttpMethod.Post, _idmpUrl + "/api/pairing/qr"))?.Link;
            if (string.IsNullOrEmpty(link))
            {
                throw new Exception("The server gave no pairing link.");
            }
            return link;
        }

        public NewestVersion GetNewestVersion()
        {
            return JsonConvert.DeserializeObject<NewestVersion>(Request(HttpMethod.Get, _baseUrl + "/api/version/newest"));
        }

        public void DownloadFile(string url, string path)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is copied to the
            // file as it streams in. A failed status throws inside Send before File.Create runs,
            // so no file is created. An existing file at path is overwritten.
            using (HttpResponseMessage response = Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead))
            using (FileStream file = File.Create(path))
            {
                response.Content.CopyToAsync(file).GetAwaiter().GetResult();
            }
        }

        public void SendFeedback(string appId, string email, string description, bool isBug, bool isSuggestion)
        {
            Request(HttpMethod.Post, _baseUrl + "/api/feedback", new { AppID = appId, Email = email, Description = description, IsBug = isBug, IsSuggestion = isSuggestion });
        }

        /// <summary>
        /// Used only when the caller gives no base URL. Any value other than Develop and Stage,
        /// including DefaultDaldaBexServer, takes the default address.
        /// </summary>
        private static string GetServerUrl(ServerType serverType)
        {
            switch (serverType)
            {
                case ServerType.Develop:
                    return "https://develop-server.example";
                case ServerType.Stage:
                    return "https://stage-server.example";
                default:
                    return "https://default-server.example";
            }
        }

        /// <summary>
        /// Sends a JSON body, when given, under the token and returns the response body.
        /// </summary>
        private string Request(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            // Without a token the request goes out with no Authorization header.
            if (!string.IsNullOrEmpty(_token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // ResponseContentRead makes SendAsync buffer the whole body before returning, so the
            // string read below comes from memory.
            using (HttpResponseMessage response = Send(request, HttpCompletionOption.ResponseContentRead))
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        private HttpResponseMessage Send(HttpRequestMessage request, HttpCompletionOption completion)
        {
            string call = $"{request.Method} {request.RequestUri}";
            HttpResponseMessage response;
            // Disposing the request once it is sent also disposes any JSON content it carried.
            using (request)
            {
                try
                {
                    response = _http.SendAsync(request, completion).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // GetBaseException reaches the innermost cause, such as a socket or DNS error,
                    // rather than the wrapper's message. The original exception stays as the inner
                    // exception.
                    throw new Exception($"{call} failed. Error: {e.GetBaseException().Message}", e);
                }
            }
            // On a non-success status the response is disposed here and its body goes into the
            // message. On success, the response passes to the caller, which must dispose it.
            if (!response.IsSuccessStatusCode)
            {
                using (response)
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new Exception($"{call} failed with {(int)response.StatusCode} {response.ReasonPhrase}. {body}");
                }
            }
            return response;
        }

        /// <summary>
        /// Holds only the Link field of the pairing reply; any other JSON fields are ignored.
        /// </summary>
        private class QrCodeResponse
        {
            public string Link { get; set; }
        }
    }
}
