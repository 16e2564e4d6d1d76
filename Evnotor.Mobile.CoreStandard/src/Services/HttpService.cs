/*
 * Sends JSON over HTTP through one HttpClient per instance, with automatic gzip/deflate and
 * no-cache headers. Post serializes a body, joins base URL, suffix and query string, and parses
 * the reply. Get streams the reply into the requested type. Both send an optional raw
 * Authorization token, log through the logger provider, and rethrow failures after logging them.
 * Post logs the request body with password fields masked. The constructor sets global Json.NET
 * defaults to camelCase names with nulls dropped, so request bodies and responses use the same
 * naming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Helpers;
using Evnotor.Mobile.CoreStandard.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Evnotor.Mobile.CoreStandard.Services
{
    public class HttpService
    {
        private const string AuthHeaderName = "Authorization";
        private const string PragmaHeaderName = "pragma";
        private const string PragmaHeaderValue = "no-cache";
        private const string MediaType = "application/json";

        private readonly ILoggerProvider _loggerProvider;

        /// <summary>
        /// Static, so every HttpService instance shares it. It is read only when InitClient builds
        /// a client.
        /// </summary>
        private static ICredentials _credentials;
        private readonly JsonSerializer _serializer;
        private HttpClient _client;

        public HttpService(ILoggerProvider loggerProvider)
        {
            _loggerProvider = loggerProvider;
            var serializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
            // Sets process-wide Json.NET defaults, so every JsonConvert call in the app uses
            // camelCase and drops null properties. That includes request serialization in Post,
            // and _serializer reads responses with the same settings.
            JsonConvert.DefaultSettings = () => serializerSettings;

            _serializer = JsonSerializer.Create(serializerSettings);
            InitClient();
        }

        private void InitClient()
        {
            var handler = new HttpClientHandler();
            // Compressed responses are unpacked by the handler, so the JSON readers below always
            // see plain text.
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            }

            // The handler takes the static credentials as they stand at construction time.
            if (_credentials != null)
            {
                handler.Credentials = _credentials;
            }

            _client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(HTTPConsts.TimeoutInSeconds),
            };

            _client.DefaultRequestHeaders.CacheControl =
                new CacheControlHeaderValue()
                {
                    NoCache = true
                };

            _client.DefaultRequestHeaders.Pragma.Add(
                new NameValueHeaderValue(PragmaHeaderName, PragmaHeaderValue));
        }

        /// <summary>
        /// Affects only clients built later. InitClient runs only from the constructor, so existing
        /// instances keep the handler they were created with.
        /// </summary>
        public void UpdateCredentials(ICredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Sends a body and discards the reply. Asking for HttpResponseMessage skips JSON parsing,
        /// but a non-success status still throws.
        /// </summary>
        public async Task Post<T>(string baseUrl, string urlSuffix, T body,
            Dictionary<string, string> args = null, string sasToken = null,
            CancellationToken cancellationToken = default)
        {
            await Post<T, HttpResponseMessage>(baseUrl, urlSuffix, body, args, sasToken, cancellationToken);
        }

        /// <summary>
        /// Posts an empty object, which serializes as "{}", and parses the reply as T.
        /// </summary>
        public async Task<T> Post<T>(string baseUrl, string urlSuffix,
            Dictionary<string, string> args = null, string sasToken = null,
            CancellationToken cancellationToken = default)
        {
            return await Post<object, T>(baseUrl, urlSuffix, new object(), args, sasToken, cancellationToken);
        }

        public async Task<TR> Post<T, TR>(string baseUrl, string urlSuffix, T body,
            Dictionary<string, string> args = null, string sasToken = null,
            CancellationToken cancellationToken = default)
        {
            // Drops one trailing slash so joining with "/" leaves a single separator.
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }
            var queryString = ConvertToQueryString(args);
            var finalRequestUrl = baseUrl + "/" + urlSuffix + queryString;
            _loggerProvider?.ReportVerbose("HTTP Service", $"POST INITIATED {finalRequestUrl}");
            var requestJson = JsonConvert.SerializeObject(body);
            var content = new StringContent(requestJson, Encoding.UTF8, MediaType);
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(finalRequestUrl),
                Content = content,
            };
            // The real JSON is sent; only the copy written to the log is masked.
            var loggedRequestJson = MaskPasswordValues(requestJson);
            _loggerProvider?.ReportVerbose("HTTP Service", $"POST INITIATED url: {finalRequestUrl}, request: {loggedRequestJson}");

            // The token is sent as the whole header value, with no scheme prefix added.
            if (!string.IsNullOrWhiteSpace(sasToken))
            {
                requestMessage.Headers.Add(AuthHeaderName, sasToken);
            }

            _loggerProvider?.ReportVerbose("HTTP Service", "Connectivity State before POST:" + ConnectivityHelper.GetConnectivityString());
            HttpResponseMessage result = null;
            try
            {
                result = await _client.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
                
                _loggerProvider?.ReportVerbose("HTTP Service", $"Result for POST INITIATED url: {finalRequestUrl}, request: {loggedRequestJson}, Result={result}");

                // A non-2xx status throws HttpRequestException, which the handler below enriches
                // with the status code.
                result?.EnsureSuccessStatusCode();

                // The no-result Post asks for the response itself, so its body is not parsed.
                if (typeof(TR) == typeof(HttpResponseMessage))
                {
                    return (TR)(object)result;
                }

                // The null-conditional chain yields null only when there is no response, which
                // gives default(TR).
                if (result?.Content.ReadAsStreamAsync() == null)
                {
                    return default(TR);
                }

                using (var sr = new StreamReader(await result.Content.ReadAsStreamAsync()))
                using (var reader = new JsonTextReader(sr))
                {
                    return _serializer.Deserialize<TR>(reader);
                }
            }
            catch (HttpRequestException e)
            {
                // Adds the status code and Location header to the exception so the error report
                // carries them.
                e.Data.Add("StatusCode", result?.StatusCode);
                e.Data.Add("Details", result?.Headers.Location);
                _loggerProvider?.ReportError("HTTP Service", e);
                throw;
            }
            catch (Exception e)
            {
                _loggerProvider?.ReportError("HTTP Service", e);
                throw;
            }
        }

        /// <summary>
        /// Unlike Post, baseUrl is joined as given, with no trailing-slash trim.
        /// </summary>
        public async Task<T> Get<T>(string baseUrl,
            string urlSuffix, Dictionary<string, string> args = null, Dictionary<string, string> placeHolderReplacements = null, string sasToken = null,
            CancellationToken cancellationToken = default)
        {
            var queryString = ConvertToQueryString(args);
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(baseUrl + "/" + urlSuffix + queryString),
            };

            if (!string.IsNullOrWhiteSpace(sasToken))
            {
                requestMessage.Headers.Add(AuthHeaderName, sasToken);
            }

            _loggerProvider?.ReportVerbose("HTTP Service", $"GET INITIATED " + baseUrl + "/" + urlSuffix + queryString);

            _loggerProvider?.ReportVerbose("HTTP Service", "Connectivity State before GET:" + ConnectivityHelper.GetConnectivityString());
      
            try
            {
                // ResponseHeadersRead returns once headers arrive and the body is streamed during
                // deserialization. The response must stay open until Deserialize finishes, and the
                // finally block disposes it afterwards.
                var result =
                    await _client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                        .ConfigureAwait(false);
                try
                {
                    result.EnsureSuccessStatusCode();

                    using (var responseStream = await result.Content.ReadAsStreamAsync())
                    using (var sr = new StreamReader(responseStream))
                    using (var reader = new JsonTextReader(sr))
                    {
                        return _serializer.Deserialize<T>(reader);
                    }
                }
                catch (HttpRequestException e)
                {
                    e.Data.Add("StatusCode", result.StatusCode);
                    e.Data.Add("Details", result.Headers.Location);
                    _loggerProvider?.ReportError("HTTP Service", e);
                    throw;
                }
                catch (Exception e)
                {
                    _loggerProvider?.ReportError("HTTP Service", e);
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, after the body has been read or the error
                    // recorded.
                    result.Dispose();
                }
            }
            catch (Exception e)
            {
                // Covers SendAsync failures such as timeouts, cancellation or no connection.
                // Errors from the inner block reach here too and are logged a second time.
                _loggerProvider?.ReportError("HTTP Service", e);
                throw;
            }
        }

        /// <summary>
        /// Parses the body and sets the value of every property whose name contains "password", in
        /// any case and at any depth, to "***". A body that isn't an object or array, such as
        /// "null", is returned unchanged.
        /// </summary>
        private static string MaskPasswordValues(string json)
        {
            var container = JToken.Parse(json) as JContainer;
            if (container == null)
            {
                return json;
            }

            // ToList takes a snapshot first, because assigning values while walking Descendants
            // would change the tree under the enumerator.
            foreach (var property in container.Descendants().OfType<JProperty>()
                         .Where(p => p.Name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0).ToList())
            {
                property.Value = "***";
            }

            return container.ToString(Formatting.None);
        }

        /// <summary>
        /// Builds "?key=value&amp;..." from the non-null entries, URL-encoding only the values. For
        /// example, {a:"1 2", b:null} gives "?a=1+2". Null args, or args that are all null, give an
        /// empty string.
        /// </summary>
        private static string ConvertToQueryString(Dictionary<string, string> args)
        {
            var toReturn = string.Empty;

            if (args == null)
            {
                return toReturn;
            }

            var queryString =
                string.Join("&", args.Where(arg => arg.Value != null).Select(arg => arg.Key +
                                                                                    "=" + WebUtility.UrlEncode(arg.Value))
                    .ToArray());

            if (string.IsNullOrEmpty(queryString))
            {
                return string.Empty;
            }

            return "?" + queryString;
        }
    }
}
