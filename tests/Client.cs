using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Backend.Tests
{
    /// <summary>One browser: its cookies, plain requests, no redirect following.</summary>
    public class Client
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient _http;
        private readonly string _base;

        public Client(string baseUrl)
        {
            _base = baseUrl;
            _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
        }

        public class Response
        {
            public HttpStatusCode Status;
            public string Body;
            public HttpResponseMessage Message;
            public string Location { get { return Message.Headers.Location == null ? null : Message.Headers.Location.ToString(); } }
        }

        public Response Send(HttpRequestMessage request)
        {
            var message = _http.SendAsync(request).Result;
            return new Response { Status = message.StatusCode, Body = message.Content.ReadAsStringAsync().Result, Message = message };
        }

        public Response Get(string path, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _base + path);
            if (headers != null) { foreach (var h in headers) { request.Headers.TryAddWithoutValidation(h.Key, h.Value); } }
            return Send(request);
        }

        public Response Post(string path, Dictionary<string, string> form)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new FormUrlEncodedContent(form) });
        }

        public Response PostJson(string path, string json)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        public Response PostBytes(string path, byte[] bytes)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + path) { Content = new ByteArrayContent(bytes) });
        }

        public string Cookie(string name)
        {
            var cookie = Cookies.GetCookies(new Uri(_base + "/"))[name];
            return cookie == null ? null : cookie.Value;
        }
    }
}
