/*
 * Stands for one browser session against the started server. Every request goes through Send,
 * which blocks on HttpClient and reads the whole body as text. Redirects are not followed, so
 * tests can assert on 302 answers and their Location. Cookies the server sets, such as the session
 * and the locale, are kept and sent back automatically. The higher helpers (Login, Json, First,
 * CheckOut, Bytes) build on Get, Post and PostJson, and where they assert an OK status a failing
 * answer fails the calling test.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>One browser: its cookies, plain requests, no redirect following.</summary>
    public class Client
    {
        /// <summary>
        /// Public so tests can read cookies; the handler below fills it and sends its cookies with
        /// each later request.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient _http;
        private readonly string _base;

        public Client(string baseUrl)
        {
            _base = baseUrl;
            // Redirects are turned off so 302 answers reach the test. The timeout is 120 seconds.
            _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
        }

        public class Response
        {
            public HttpStatusCode Status;
            public string Body;
            public HttpResponseMessage Message;
            /// <summary>
            /// Null when the answer has no Location header.
            /// </summary>
            public string Location { get { return Message.Headers.Location == null ? null : Message.Headers.Location.ToString(); } }
        }

        public Response Send(HttpRequestMessage request)
        {
            // Blocking with .Result wraps a failure in an AggregateException.
            var message = _http.SendAsync(request).Result;
            // The body is always read as text; Message is kept for its headers and, in Bytes, for
            // reading the raw content.
            return new Response { Status = message.StatusCode, Body = message.Content.ReadAsStringAsync().Result, Message = message };
        }

        public Response Get(string path, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _base + path);
            // TryAddWithoutValidation skips header format checks, and a header it refuses is
            // silently dropped.
            if (headers != null) { foreach (var h in headers) { request.Headers.TryAddWithoutValidation(h.Key, h.Value); } }
            return Send(request);
        }

        public Response Post(string path, Dictionary<string, string> form)
        {
            // The form is sent URL-encoded, as a browser form post.
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new FormUrlEncodedContent(form) });
        }

        public Response PostJson(string path, string json)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        public Response PostBytes(string path, byte[] bytes)
        {
            // No content type is set on the bytes.
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new ByteArrayContent(bytes) });
        }

        /// <summary>Logs in to the sample vault; RememberMe is sent only when given.</summary>
        public Response Login(string user, string password, bool? rememberMe = null)
        {
            var form = new Dictionary<string, string> { { "Vault", "DemoVault" }, { "Username", user }, { "Password", password }, { "License", "Web" } };
            // When rememberMe is null the field is left out entirely, so the server sees it absent
            // rather than "false".
            if (rememberMe.HasValue) { form["RememberMe"] = rememberMe.Value ? "true" : "false"; }
            return Post("/login/DemoVault", form);
        }

        /// <summary>Posts the body as JSON to /Service/{action}; the answer must be OK.</summary>
        public JObject Json(string action, object body)
        {
            // Fails the test on any non-OK status before trying to parse the body.
            var response = PostJson("/Service/" + action, JsonConvert.SerializeObject(body));
            Assert.Equal(HttpStatusCode.OK, response.Status);
            return JObject.Parse(response.Body);
        }

        /// <summary>The first of the results of Json.</summary>
        public JToken First(string action, object body)
        {
            // Throws if the answer has no results array or it is empty.
            return Json(action, body)["results"][0];
        }

        /// <summary>Checks out one item (or runs another such action on it, as UndoCheckOut): its result.</summary>
        public JToken CheckOut(string path, string action = "CheckOut")
        {
            // Serialized as a one-element array [{"ItemPath": path}].
            return First(action, new[] { new { ItemPath = path } });
        }

        /// <summary>The bytes answered for a GET, which must be OK (and of the content type, if given).</summary>
        public byte[] Bytes(string path, string contentType = null)
        {
            var response = Get(path);
            Assert.Equal(HttpStatusCode.OK, response.Status);
            // A prefix match, so "image" accepts "image/png".
            if (contentType != null) { Assert.StartsWith(contentType, response.Message.Content.Headers.ContentType.MediaType); }
            return response.Message.Content.ReadAsByteArrayAsync().Result;
        }

        public string Cookie(string name, string path = "/")
        {
            // Only cookies whose domain and path match base + path are considered; null if the
            // named cookie is absent.
            var cookie = Cookies.GetCookies(new Uri(_base + path))[name];
            return cookie == null ? null : cookie.Value;
        }
    }
}
