/*
 * Wraps HttpWebRequest for calls to a JSON web service rooted at an absolute base address.
 * BuildRequest creates every request (no caching, compression allowed, JSON in the Accept header),
 * and subclasses override it to add more. GET calls, and POST calls through SendJsonRequest, both
 * end in ReadJson, which checks the status and the content type and then deserializes the body
 * with DataContractJsonSerializer. Static helpers also let callers read JSON from streams or test
 * accept headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Text;

using SolriNix.Basal;

using JetBrains.Annotations;

namespace SolriNix.Common.REST
{
    /// <summary>
    /// Wrapper base class for easy communication with a RESTservice
    /// </summary>
    public class RestInterfaceBase
    {
        /// <summary>
        /// Compared exactly and case-sensitively wherever it is used; it is also joined into the
        /// Accept header.
        /// </summary>
        public static readonly string[] JsonContentTypes = new[] { ApplicationJson, "text/json", "text/x-json" };

        public const string ApplicationJson = "application/json";
        public const string ApplicationBson = "application/bson";

        /// <summary>
        /// Initialized the interface to the REST endpoint.
        /// </summary>
        /// <param name="baseUri">The root location of the REST api.</param>
        public RestInterfaceBase(string baseUri)
        {
            // The Uri constructor throws if the string is not an absolute address, so a bad base
            // address fails here rather than on the first call.
            this.baseUri = new Uri(baseUri, UriKind.Absolute);
        }

        private readonly Uri baseUri;

        /// <summary>
        /// The base part of the rest endpoint's Uris as constructor argument.
        /// </summary>
        public Uri BaseUri
        {
            get { return baseUri; }
        }

        /// <summary>
        /// Returns false for null. By default, one JSON type among the accepted types is enough.
        /// With acceptOnlyJson, the count of distinct matches must equal the raw count, so
        /// ["application/json", "application/json"] gives 1 against 2 and returns false, as does
        /// any entry that carries parameters.
        /// </summary>
        public static bool IsJsonRequest([CanBeNull]string[] acceptTypes, bool acceptOnlyJson = false)
        {
            if (acceptTypes == null)
            {
                return false;
            }

            return !acceptOnlyJson
                ? acceptTypes.Intersect(JsonContentTypes).Any()
                : acceptTypes.Intersect(JsonContentTypes).Count() == acceptTypes.Count();
        }

        /// <summary>
        /// A single shared policy: every request goes to the server, and no response is stored in a
        /// cache.
        /// </summary>
        private static readonly RequestCachePolicy requestCachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        public static void ReadJson<T>(HttpWebResponse response, out T result)
        {
            result = ReadJson<T>(response);
        }

        public static void ReadJson<T>(System.IO.Stream stream, out T result)
        {
            result = ReadJson<T>(stream);
        }

        public static T ReadJson<T>(HttpWebResponse response)
        {
            // Only 200 is accepted, so a 201 or a 204 also throws here. Error statuses usually
            // reach here as a WebException thrown by GetResponse instead.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("Result status is not OK!");
            }

            // allowing nothing to be passed in to ensure there is absolutely no deserialization at all
            if (typeof(T).BaseType == null)
            {
                // For T = object, which has no base type, the body is neither checked nor read;
                // the PostJson overload without a response type relies on this.
                return default(T);
            }

            // The header is split on ';' and ','; "application/json; charset=utf-8" yields
            // "application/json", which matches. A part with leading spaces does not match.
            if (!JsonContentTypes.Intersect(response.ContentType.Split(';', ',')).Any())
            {
                throw new InvalidOperationException("Result is not json!");
            }

            // Disposing the stream after reading releases the connection even if deserialization
            // throws.
            using (var responseStream = response.GetResponseStream())
            {
                return ReadJson<T>(responseStream);
            }
        }

        public static T ReadJson<T>(Stream stream)
        {
            if (stream == null)
            {
                throw new NullReferenceException("No response stream!");
            }

            // A new serializer is created on every call; the stream is read up to the end of the
            // JSON object and is not closed here.
            var serializer = new DataContractJsonSerializer(typeof(T));
            return (T)serializer.ReadObject(stream);
        }

        /// <summary>
        /// Calls the API using the GET method.
        /// </summary>
        /// <typeparam name="T">The datatype of the response.</typeparam>
        /// <param name="relativeUri">The path relative to the endpoint. This path may contain query parameters properly encoded.</param>
        /// <returns>The response value.</returns>
        public T GetJson<T>(string relativeUri, bool forceJsonResult = true)
        {
            // Disposing the response closes it after ReadJson has consumed it, including when
            // ReadJson throws.
            using (var response = (HttpWebResponse) BuildRequest(relativeUri, forceJsonResult, WebRequestMethods.Http.Get).GetResponse())
            {
                return ReadJson<T>(response);
            }
        }

        public void PostJson<TRequest>(string relativeUri, TRequest request, int? timeoutMs = default(int?))
        {
            // Uses object as the response type, so the reply body is ignored, but its status must
            // still be 200.
            PostJson<TRequest, object>(relativeUri, request, timeoutMs);
        }

        /// <summary>
        /// Calls the API using the POST method and returns its Json response.
        /// </summary>
        /// <typeparam name="TRequest">The datatype of the request message.</typeparam>
        /// <typeparam name="TResponse">The datatype of the response message.</typeparam>
        /// <param name="relativeUri">The path relative to the endpoint. This path may contain query parameters properly encoded.</param>
        /// <param name="request">An instance of the data to send in the request.</param>
        /// <returns>The data that has been retunred in the body of the response.</returns>
        public TResponse PostJson<TRequest, TResponse>(string relativeUri, TRequest request, int? timeoutMs = default(int?))
        {
            TResponse response;
            PostJson(relativeUri, request, out response, timeoutMs);
            return response;
        }

        /// <summary>
        /// Calls the API using the POST method and writes its Json response to <paramref name="response"/>.
        /// </summary>
        /// <typeparam name="TRequest">The datatype of the request message.</typeparam>
        /// <typeparam name="TResponse">The datatype of the response message.</typeparam>
        /// <param name="relativeUri">The path relative to the endpoint. This path may contain query parameters properly encoded.</param>
        /// <param name="request">An instance of the data to send in the request.</param>
        /// <param name="response">The data that has been retunred in the body of the response.</param>
        public void PostJson<TRequest, TResponse>(string relativeUri, TRequest request, out TResponse response, int? timeoutMs = default(int?))
        {
            // The response is disposed after reading; ReadJson assigns the out value only when it
            // succeeds.
            using (var result = SendJsonRequest(relativeUri, request, WebRequestMethods.Http.Post, true, timeoutMs))
            {
                ReadJson(result, out response);
            }
        }

        /// <summary>
        /// Builds a wequest (HTTP or other), encodes <paramref name="data"/> as Json and wirtes it into the request stream. If a TimeOut is specified, it is used directly.
        /// </summary>
        public HttpWebResponse SendJsonRequest<T>(string relativeUri, T data, string method, bool forceJsonResult = true, int? timeoutMs = default(int?))
        {
            var request = BuildRequest(relativeUri, forceJsonResult, method);
            // Without write buffering and with chunked sending, the JSON is streamed as it is
            // serialized and no Content-Length has to be known in advance.
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;
            // Encoding.UTF8.HeaderName is "utf-8", which matches the UTF-8 output that
            // DataContractJsonSerializer writes by default.
            request.ContentType = ApplicationJson + "; charset=" + Encoding.UTF8.HeaderName;

            // Without a value, the HttpWebRequest default timeout applies; a given value limits
            // both getting the request stream and getting the response.
            if (timeoutMs.HasValue)
            {
                request.Timeout = timeoutMs.Value;
            }

            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var outStream = request.GetRequestStream())
            {
                serializer.WriteObject(outStream, data);
            }

            // The caller owns the returned response and must dispose it. Error statuses surface as
            // a WebException thrown from GetResponse.
            return (HttpWebResponse) request.GetResponse();
        }

        /// <summary>
        /// Creats a request, setting<br/>
        /// - <see cref="HttpWebRequest.AutomaticDecompression"/><br/>
        /// - <see cref="HttpWebRequest.CachePolicy"/><br/>
        /// - <see cref="HttpWebRequest.Method"/><br/>
        /// - <see cref="HttpWebRequest.UserAgent"/><br/>
        /// - <see cref="HttpWebRequest.Accept"/> if <paramref name="forceJsonResult"/> is true.<br/>
        /// </summary>
        protected virtual HttpWebRequest BuildRequest(string relativeUri, bool forceJsonResult, string method)
        {
            // The relative path is resolved by standard Uri rules: with a base path "/api/v1/",
            // "items" gives "/api/v1/items", but without the trailing slash, "/api/v1" gives
            // "/api/items".
            var request = (HttpWebRequest) WebRequest.Create(new Uri(BaseUri, relativeUri));
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.CachePolicy = requestCachePolicy;
            request.Method = method;
            // Uses the runtime type's full name, so each subclass sends its own type name as the
            // user agent.
            request.UserAgent = GetType().FullName;

            if (forceJsonResult)
            {
                request.Accept = string.Join(",", JsonContentTypes);
            }
            return request;
        }
    }
}
