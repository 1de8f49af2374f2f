// Stand-in for ServiceStack v3's ServiceStack.ServiceClient.Web.JsonServiceClient, written from this
// project's callers: sends a request DTO over HTTP and reads the JSON answer into the answer type.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using ServiceStack.Text;

namespace ServiceStack.ServiceClient.Web
{
    public class JsonServiceClient : IDisposable
    {
        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri;
        }

        public string BaseUri { get; set; }

        /// <summary>
        /// GET sends the request's properties as the query string, other verbs as a JSON body. An
        /// empty or relative url is taken from BaseUri.
        /// </summary>
        public TResponse Send<TResponse>(string httpMethod, string relativeOrAbsoluteUrl, object request)
        {
            var url = string.IsNullOrEmpty(relativeOrAbsoluteUrl) ? BaseUri
                : Uri.IsWellFormedUriString(relativeOrAbsoluteUrl, UriKind.Absolute) ? relativeOrAbsoluteUrl
                : BaseUri.TrimEnd('/') + "/" + relativeOrAbsoluteUrl.TrimStart('/');
            if (httpMethod == "GET" && request != null)
            {
                url += (url.Contains("?") ? "&" : "?") + ToQueryString(request);
            }

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = httpMethod;
            webRequest.Accept = "application/json";
            if (httpMethod != "GET" && request != null)
            {
                var body = Encoding.UTF8.GetBytes(JsonSerializer.SerializeToString(request, request.GetType()));
                webRequest.ContentType = "application/json";
                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            // An error status makes GetResponse throw a plain WebException here, while
            // JsonServiceClient throws a WebServiceException that carries the answer's
            // ResponseStatus.
            using (var response = webRequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return JsonSerializer.DeserializeFromString<TResponse>(reader.ReadToEnd());
            }
        }

        private static string ToQueryString(object request)
        {
            return string.Join("&", request.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => new { p.Name, Value = p.GetValue(request) })
                .Where(p => p.Value != null)
                .Select(p => p.Name + "=" + HttpUtility.UrlEncode(Format(p.Value))));
        }

        private static string Format(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
        }
    }
}
