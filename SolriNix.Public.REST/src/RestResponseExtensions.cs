/*
 * Reads a RestSharp response whose body is BSON (the format the vendor's REST services answer
 * in) into an object, returning null instead of throwing when the status is not the expected one
 * or the body cannot be read.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using RestSharp;

namespace SolriNix.Public.REST
{
    public static class RestResponseExtensions
    {
        public static T TryDeserializeBsonResponse<T>(this IRestResponse response, HttpStatusCode expectedStatus) where T : class
        {
            if (response == null || response.StatusCode != expectedStatus || response.RawBytes == null || response.RawBytes.Length == 0)
                return null;
            try
            {
                using (var reader = new BsonDataReader(new MemoryStream(response.RawBytes)))
                    return JsonSerializer.CreateDefault().Deserialize<T>(reader);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
