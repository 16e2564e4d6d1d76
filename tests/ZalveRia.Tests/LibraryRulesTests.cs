/*
 * Checks library pieces on their own. DeployParameters is tested for environment suffix parsing
 * and the server-address override, and HttpService for request shape and errors against a one-shot
 * local listener. Small extension helpers are tested too. Parallel test runs are switched off for
 * the whole assembly, because tests change process-wide environment variables and share the
 * DeployParameters singleton.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Evnotor.Mobile.CoreStandard;
using Evnotor.Mobile.CoreStandard.Consts;
using Evnotor.Mobile.CoreStandard.Enums;
using Evnotor.Mobile.CoreStandard.Extensions;
using Evnotor.Mobile.CoreStandard.Providers;
using Evnotor.Mobile.CoreStandard.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRia.Tests
{
    public class DeployParametersTests : IDisposable
    {
        /// <summary>
        /// Clears the override both before and after each test so no other test's address leaks
        /// into the URL checks.
        /// </summary>
        public DeployParametersTests() => Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", null);

        public void Dispose() => Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", null);

        /// <summary>
        /// The text after "@" picks the environment without regard to case and is stripped from the
        /// returned name. A name with nothing before "@", a name with no suffix, and null all fall
        /// back to Production with the name unchanged. The auth address is always the farms address
        /// plus "auth/".
        /// </summary>
        [Theory]
        [InlineData("John@QA", "John", TargetEnvironment.QA, "https://service-qa.example/")]
        [InlineData("john@Dev", "john", TargetEnvironment.Development, "https://service-development.example/")]
        [InlineData("a@INT", "a", TargetEnvironment.Integration, "https://service-Integration.example/")]
        [InlineData("a@alpha", "a", TargetEnvironment.Alpha, "https://service-alpha.example/")]
        [InlineData("a@Beta", "a", TargetEnvironment.Beta, "https://service-beta.example/")]
        [InlineData("a@pro", "a", TargetEnvironment.Production, "https://service.example/")]
        [InlineData("plain", "plain", TargetEnvironment.Production, "https://service.example/")]
        [InlineData("@qa", "@qa", TargetEnvironment.Production, "https://service.example/")]
        [InlineData(null, null, TargetEnvironment.Production, "https://service.example/")]
        public void Init_picks_environment_from_suffix_and_strips_it(string userName, string expectedName, TargetEnvironment expected, string farmsUrl)
        {
            var deploy = DeployParameters.Instance;

            Assert.Equal(expectedName, deploy.Init(userName));
            Assert.Equal(expected, deploy.Environment);
            Assert.Equal(farmsUrl, deploy.EvnotorFarmsBaseUrl);
            Assert.Equal(farmsUrl + "auth/", deploy.EvnotorAuthorizationBaseUrl);
        }

        [Fact]
        public void Server_url_setting_replaces_all_three_addresses_whatever_the_environment()
        {
            // The override replaces the auth, farms and files addresses, while the environment is
            // still taken from the "@beta" suffix.
            Environment.SetEnvironmentVariable("EVNOTOR_SERVER_URL", "http://127.0.0.1:5080/");
            var deploy = DeployParameters.Instance;

            Assert.Equal("user", deploy.Init("user@beta"));
            Assert.Equal(TargetEnvironment.Beta, deploy.Environment);
            Assert.Equal("http://127.0.0.1:5080/auth/", deploy.EvnotorAuthorizationBaseUrl);
            Assert.Equal("http://127.0.0.1:5080/", deploy.EvnotorFarmsBaseUrl);
            Assert.Equal("http://127.0.0.1:5080/files/", deploy.EvnotorCloudStorageBaseUrl);
        }
    }

    public class HttpServiceTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        private HttpListenerRequest _request;
        private string _body;

        public HttpServiceTests()
        {
            // Binds port 0 to get a free port, then releases it for the HttpListener.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
        }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// Serves exactly one request: it records the request and its body, then answers with the
        /// given status and JSON. Tests start it before making the call and await it afterwards, so
        /// the listener is already waiting.
        /// </summary>
        private async Task Answer(int status, string json)
        {
            var context = await _listener.GetContextAsync();
            _request = context.Request;
            _body = new StreamReader(_request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            // Disposing the writer flushes and closes the output stream, which ends the response.
            using (var writer = new StreamWriter(context.Response.OutputStream))
            {
                writer.Write(json);
            }
        }

        [Fact]
        public async Task Get_sends_token_and_query_without_null_arguments()
        {
            var answer = Answer(200, "[1,2]");
            // The query parameter with a null value is left out, the space is encoded as "+", and
            // the token goes into the Authorization header as given.
            var result = await new HttpService(null).Get<List<int>>(_url + "farm", "animals",
                new Dictionary<string, string> { { "status", "Milk cow" }, { "skip", null } }, sasToken: "token-1");
            await answer;

            Assert.Equal(new List<int> { 1, 2 }, result);
            Assert.Equal("token-1", _request.Headers["Authorization"]);
            Assert.Equal("/farm/animals?status=Milk+cow", _request.RawUrl);
        }

        [Fact]
        public async Task Post_sends_password_unmasked_and_reads_answer()
        {
            var answer = Answer(200, "true");
            var result = await new HttpService(null).Post<object, bool>(_url, "auth/login", new { UserName = "u", Password = "secret" });
            await answer;

            Assert.True(result);
            Assert.Equal("/auth/login", _request.RawUrl);
            // Property names are written in camelCase, and the password appears in the body as
            // plain text.
            Assert.Contains("\"password\":\"secret\"", _body);

            answer = Answer(200, "Saved");
            // Post without a result type still sends a compact, camelCase body.
            await new HttpService(null).Post(_url, "event/bcs", new { Score = 3 });
            await answer;
            Assert.Equal("{\"score\":3}", _body);
        }

        [Fact]
        public async Task Failed_answer_is_rethrown_with_its_status()
        {
            var answer = Answer(401, "");
            // A non-success status is thrown as an HttpRequestException whose status can be read
            // back with GetHttpStatusCode: 401 here, then 404.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => new HttpService(null).Post<object, bool>(_url, "x", new { }));
            await answer;
            Assert.Equal(HttpStatusCode.Unauthorized, error.GetHttpStatusCode());

            answer = Answer(404, "");
            // A base address without a trailing slash is joined to the path as well.
            error = await Assert.ThrowsAsync<HttpRequestException>(() => new HttpService(null).Get<bool>(_url.TrimEnd('/'), "y"));
            await answer;
            Assert.Equal(HttpStatusCode.NotFound, error.GetHttpStatusCode());
        }
    }

    public class LibraryHelperTests
    {
        [Fact]
        public void GetHttpStatusCode_reads_only_a_status_code_value()
        {
            // Only an HttpStatusCode value under "StatusCode" counts. The int 400, a missing entry
            // and a null exception all give Unused.
            var withCode = new Exception();
            withCode.Data.Add("StatusCode", HttpStatusCode.BadRequest);
            var withInt = new Exception();
            withInt.Data.Add("StatusCode", 400);

            Assert.Equal(HttpStatusCode.BadRequest, withCode.GetHttpStatusCode());
            Assert.Equal(HttpStatusCode.Unused, withInt.GetHttpStatusCode());
            Assert.Equal(HttpStatusCode.Unused, new Exception().GetHttpStatusCode());
            Assert.Equal(HttpStatusCode.Unused, ((Exception)null).GetHttpStatusCode());
        }

        [Fact]
        public void Json_try_forms_report_null_as_failure()
        {
            Assert.True(new { A = 1 }.TrySerialize(out var json));
            // TrySerialize writes indented JSON, hence the space after the colon.
            Assert.Contains("\"A\": 1", json);
            Assert.True("{\"A\":2}".TryDeserialize<Dictionary<string, int>>(out var values));
            Assert.Equal(2, values["A"]);
            // The JSON "null" turns into a null value, which is reported as failure. Malformed
            // JSON throws instead of returning false.
            Assert.False("null".TryDeserialize<Dictionary<string, int>>(out _));
            Assert.Throws<Newtonsoft.Json.JsonReaderException>(() => "{bad".TryDeserialize<Dictionary<string, int>>(out _));
        }

        [Fact]
        public void Collection_extensions_keep_order_and_last_duplicate()
        {
            var target = new List<string> { "x" };
            // The new items go in before the existing ones and keep their own order.
            target.AddRangeToTop(new[] { "a", "b" });
            Assert.Equal(new[] { "a", "b", "x" }, target);

            // Duplicate keys do not throw: the later value wins, so "k" ends as 3 and two keys
            // remain.
            var dictionary = new[] { ("k", 1), ("j", 2), ("k", 3) }.ToDictionaryOverrideDuplicates(p => p.Item1, p => p.Item2);
            Assert.Equal(3, dictionary["k"]);
            Assert.Equal(2, dictionary.Count);
        }

        [Fact]
        public void UnionToDictionary_keeps_equal_pair_once_and_throws_on_conflict()
        {
            dynamic first = new ExpandoObject();
            first.App = "ZalveRia";
            dynamic same = new ExpandoObject();
            same.App = "ZalveRia";
            same.Screen = "Login";
            dynamic conflicting = new ExpandoObject();
            conflicting.App = "Other";

            // The same key with an equal value is kept once, giving App and Screen. The same key
            // with a different value throws ArgumentException.
            IDictionary<string, string> union = DynamicExtensions.UnionToDictionary(first, same);
            Assert.Equal(2, union.Count);
            Assert.Equal("Login", union["Screen"]);
            Assert.Throws<ArgumentException>(() => DynamicExtensions.UnionToDictionary(first, conflicting));
        }
    }
}
