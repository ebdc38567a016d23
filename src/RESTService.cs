/*
 * Sends one HTTP request and returns the response, with an awaitable and a blocking variant that
 * build the request the same way. Each call gets a fresh client from BuildHttpClient and adds a
 * JSON Accept header. It then adds an optional bearer token, optional extra headers and an
 * optional UTF-8 JSON body, sends the request and disposes the client. FormatUrl strips trailing
 * slashes.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;

namespace obravia.heddaDomainCleansing
{
    public class RESTService
    {
        /// <summary>
        /// Send a request to REST API
        /// </summary>
        public static async Task<HttpResponseMessage> SendRequestToRESTAsync(HttpMethod method, string url, string jsonParameter, string authToken, Dictionary<string, string> headers)
        {
            // A null method or blank URL returns a locally built 400 response instead of throwing.
            // A non-blank but malformed or relative URL still throws from new Uri.
            if (method == null || string.IsNullOrWhiteSpace(url))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            // The client is disposed when this block exits. The response stays readable because
            // SendAsync by default buffers the whole body before it completes.
            using (HttpClient httpClient = BuildHttpClient())
            {
                var request = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = method,
                };

                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    string fullAuthToken = $"Bearer {authToken}";
                    // The token is passed without a scheme, and the prefix is added here, so abc
                    // becomes "Bearer abc".
                    request.Headers.Add("Authorization", fullAuthToken);
                }

                if (headers != null && headers.Count > 0)
                    foreach(var header in headers)
                    {
                        // Extra headers go through request-header validation, so a content header
                        // name such as Content-Type makes Add throw.
                        request.Headers.Add(header.Key, header.Value);
                    }

                if (!string.IsNullOrWhiteSpace(jsonParameter))
                {
                    // No body is attached when the JSON is null or blank.
                    request.Content = new StringContent(jsonParameter, Encoding.UTF8, "application/json");
                }

                HttpResponseMessage response = await httpClient.SendAsync(request);

                return response;
            }
        }

        public static HttpResponseMessage SendRequestToREST(HttpMethod method, string url, string jsonParameter, string authToken, Dictionary<string, string> headers)
        {
            if (method == null || string.IsNullOrWhiteSpace(url))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            using (HttpClient httpClient = BuildHttpClient())
            {
                var request = new HttpRequestMessage()
                {
                    RequestUri = new Uri(url),
                    Method = method,
                };

                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                if (!string.IsNullOrWhiteSpace(authToken))
                {
                    string fullAuthToken = $"Bearer {authToken}";
                    request.Headers.Add("Authorization", fullAuthToken);
                }

                if (headers != null && headers.Count > 0)
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }

                if (!string.IsNullOrWhiteSpace(jsonParameter))
                {
                    request.Content = new StringContent(jsonParameter, Encoding.UTF8, "application/json");
                }

                // Blocks on the send task, so a failed send arrives wrapped in an
                // AggregateException rather than as the bare exception.
                HttpResponseMessage response = httpClient.SendAsync(request).Result;
                return response;
            }
        }

        /// <summary>
        /// Initializes HttpClient object for usage.
        /// </summary>
        /// <returns>HttpClient</returns>
        private static HttpClient BuildHttpClient()
        {
            // A new client is created on every call. The protocol setting below applies to the
            // whole process. TimeSpan(0, 10, 0) means hours, minutes, seconds, so the timeout is
            // ten minutes.
            HttpClient client = new HttpClient();

            // Use TLS protocol for HTTPS request
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Set timeout
            client.Timeout = new TimeSpan(0, 10, 0);

            return client;
        }

        public static string FormatUrl(string rawUrl)
        {
            // Removes every trailing slash, so api/v1// becomes api/v1. A null argument throws.
            return rawUrl.TrimEnd('/');
        }
    }
}
