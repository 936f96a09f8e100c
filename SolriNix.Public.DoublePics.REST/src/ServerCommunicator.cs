/*
 * The program's REST client of the DoublePics server, given the server's base URI. Answers and
 * request bodies are BSON (root arrays for lists), except for plain text names and counts and raw
 * file contents. Every request names the caller (user, domain, machine) in X-DoublePics-* headers,
 * by which the server marks what the caller owns, and the program in the user agent. Requests on a
 * database other than the primary one name it with the query parameter "db". File contents go as
 * streams (job files, hash-tree content and previews); an answer other than 2xx throws a
 * WebException, except where a method documents null for 404. Servers in the local network answer
 * a UDP broadcast on DiscoveryPort with their base URI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using RestSharp;
using RestSharp.Authenticators;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Categories;
using SolriNix.Public.DoublePics.REST.Types.Files;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.Public.DoublePics.REST.Types.Slots;
using SolriNix.Public.DoublePics.REST.Types.Status;
using FileInfo = SolriNix.Public.DoublePics.REST.Types.Filter.FileInfo;

namespace SolriNix.Public.DoublePics.REST
{
    public class ServerCommunicator
    {
        public const string BsonContentType = "application/bson";
        public const string UserHeader = "X-DoublePics-User";
        public const string DomainHeader = "X-DoublePics-Domain";
        public const string MachineHeader = "X-DoublePics-Machine";
        public const int DiscoveryPort = 43210;
        public const string DiscoveryRequest = "DoublePics-Discovery";

        private ICredentials credentials;

        /// <summary>
        /// app only labels the requests and may be null.
        /// </summary>
        public ServerCommunicator(string baseUri, IVersionHolderWithAppName app)
        {
            BaseUri = new Uri(baseUri.EndsWith("/") ? baseUri : baseUri + "/");
            Client = new RestClient(BaseUri.AbsoluteUri);
            if (app != null)
                Client.UserAgent = app.AppName + "/" + app.Version;
            foreach (var header in CallerHeaders)
                Client.AddDefaultHeader(header.Key, header.Value);
        }

        public Uri BaseUri { get; }

        protected RestClient Client { get; }

        /// <summary>
        /// The login sent when the server asks for one; null sends none.
        /// </summary>
        public ICredentials Credentials
        {
            get => credentials;
            set
            {
                credentials = value;
                Client.Authenticator = value == null ? null : new NtlmAuthenticator(value);
            }
        }

        /// <summary>
        /// Header values are URI-escaped, since user and machine names need not be ASCII.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> CallerHeaders => new Dictionary<string, string>
        {
            [UserHeader] = Uri.EscapeDataString(Environment.UserName),
            [DomainHeader] = Uri.EscapeDataString(Environment.UserDomainName),
            [MachineHeader] = Uri.EscapeDataString(Environment.MachineName),
        };

        /// <summary>
        /// Broadcasts one discovery request and hands every answer (a server's base URI) to
        /// serverFound until timeoutMilliseconds have passed.
        /// </summary>
        public static void DiscoverServers(Action<string> serverFound, int timeoutMilliseconds)
        {
            using (var udp = new UdpClient())
            {
                udp.EnableBroadcast = true;
                var request = Encoding.ASCII.GetBytes(DiscoveryRequest);
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
                var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                for (var left = timeoutMilliseconds; left > 0; left = (int)(end - DateTime.UtcNow).TotalMilliseconds)
                {
                    udp.Client.ReceiveTimeout = left;
                    IPEndPoint sender = null;
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref sender);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        return;
                    }
                    serverFound(Encoding.UTF8.GetString(answer));
                }
            }
        }

        #region status and jobs

        /// <summary>
        /// With ignoreErrors a server that cannot be reached or answers with an error gives null;
        /// without, the error is thrown.
        /// </summary>
        public StatusResult GetStatus(bool ignoreErrors = true)
        {
            try
            {
                return GetBson<StatusResult>("status");
            }
            catch (Exception) when (ignoreErrors)
            {
                return null;
            }
        }

        /// <summary>
        /// Uploads one file of a job. The name "*" opens the job (202 Accepted), every file of the
        /// job gets 200 OK, and "*." plus the job type closes it as a job of that type (201
        /// Created). The status is returned as the server gives it.
        /// </summary>
        public HttpStatusCode UploadJobFile(string jobName, Stream content, string fileName)
        {
            using (var response = Send("PUT", $"jobs/{Uri.EscapeDataString(jobName)}?file={Uri.EscapeDataString(fileName)}", content))
                return response.StatusCode;
        }

        /// <summary>
        /// The result archive of a job, by the id the job status lists it under; null when there
        /// is none.
        /// </summary>
        public byte[] GetJobResultZip(Guid jobResultId)
        {
            var response = Client.Execute(new RestRequest("jobs/results/{id}").AddParameter("id", jobResultId.ToString("N"), ParameterType.UrlSegment));
            return response.StatusCode == HttpStatusCode.NotFound ? null : Check(response).RawBytes;
        }

        #endregion

        #region filters and categories

        public List<FilterInfo> GetFilters(PerDbInfo db)
        {
            return ReadBson<List<FilterInfo>>(Client.Execute(AddDbName(new RestRequest("filters"), db)), false);
        }

        public List<CategoryInfo> GetCategories(PerDbInfo db)
        {
            return ReadBson<List<CategoryInfo>>(Client.Execute(AddDbName(new RestRequest("categories"), db)), false);
        }

        /// <summary>
        /// The tree of the category's integration structure, with the parents connected. Only
        /// withValuesAndJobs brings the values on each point and the jobs on each value.
        /// </summary>
        public async Task<List<IntegrationStructure>> GetIntegrationPointsAsync(long categoryId, bool withValuesAndJobs, PerDbInfo db = null)
        {
            var request = AddDbName(IntegrationRequest(categoryId, string.Empty, Method.GET), db)
                .AddParameter("details", withValuesAndJobs, ParameterType.QueryString);
            var structure = ReadBson<List<IntegrationStructure>>(await Client.ExecuteTaskAsync(request).ConfigureAwait(false), false);
            IntegrationStructure.ConnectParents(structure);
            return structure;
        }

        /// <summary>
        /// Returns the value's new XmlId.
        /// </summary>
        public string RenameCategory(long categoryId, RenameValueChallenge challenge, PerDbInfo db)
        {
            var request = AddDbName(IntegrationRequest(categoryId, "/values", Method.PUT), db);
            return ReadBson<CategoryValueInfo>(Client.Execute(AddBson(request, challenge)), false).XmlId;
        }

        public void MoveIntegrationCategoryValue(long categoryId, IntegrationCategoryValueMoveInfo move, PerDbInfo db = null)
        {
            var request = AddDbName(IntegrationRequest(categoryId, "/moves", Method.POST), db);
            Check(Client.Execute(AddBson(request, move)));
        }

        public void RemoveIntegrationCategoryValue(long categoryId, IntegrationPointValue value, PerDbInfo db = null)
        {
            Check(Client.Execute(AddDbName(IntegrationRequest(categoryId, "/values/" + value.FolderId, Method.DELETE), db)));
        }

        /// <summary>
        /// Returns how many items the server removed with the job.
        /// </summary>
        public int RemoveIntegrationJob(long categoryId, Integration job, PerDbInfo db = null)
        {
            var response = Check(Client.Execute(AddDbName(IntegrationRequest(categoryId, "/jobs/" + job.FolderId, Method.DELETE), db)));
            return int.Parse(response.Content);
        }

        /// <summary>
        /// Null when the server refuses the value (409 Conflict), e.g. because the point already
        /// has a value of that name.
        /// </summary>
        public CategoryValueInfo TryCreateIntegrationPointCategoryValue(long categoryId, NewIntegrationPointCategoryValue value, PerDbInfo db = null)
        {
            var request = AddDbName(IntegrationRequest(categoryId, "/values", Method.POST), db);
            var response = Client.Execute(AddBson(request, value));
            return response.StatusCode == HttpStatusCode.Conflict ? null : ReadBson<CategoryValueInfo>(response, false);
        }

        #endregion

        #region files and slots

        /// <summary>
        /// The ids of the files categorised with the value, as ranges.
        /// </summary>
        public async Task<ICollection<RangeInfo<long>>> GetSlotRangesAsync(string xmlId, PerDbInfo db)
        {
            var request = AddDbName(new RestRequest("categoryvalues/{xmlId}/files"), db)
                .AddParameter("xmlId", xmlId, ParameterType.UrlSegment);
            return ReadBson<List<RangeInfo<long>>>(await Client.ExecuteTaskAsync(request).ConfigureAwait(false), false);
        }

        /// <summary>
        /// The ids of the files the filter selects (all for null), as ranges; folderId keeps only
        /// those in that folder.
        /// </summary>
        public async Task<ICollection<RangeInfo<long>>> GetFileIdsAsync(XElement filter, long? folderId, PerDbInfo db, CancellationToken cancellation)
        {
            var query = new FileIdQuery { Filter = filter?.ToString(SaveOptions.DisableFormatting), FolderId = folderId };
            var request = AddBson(AddDbName(new RestRequest("files/ids", Method.POST), db), query);
            return ReadBson<List<RangeInfo<long>>>(await Client.ExecuteTaskAsync(request, cancellation).ConfigureAwait(false), false);
        }

        /// <summary>
        /// The details of one image of a file (the first for a null index); null when the server
        /// has no such file, in folderId if given.
        /// </summary>
        public FileInfo GetSlotInfo(long fileId, int? index, long? folderId = null)
        {
            var request = new RestRequest("slots/info")
                .AddParameter("fileId", fileId, ParameterType.QueryString)
                .AddParameter("index", index ?? 0, ParameterType.QueryString);
            if (folderId != null)
                request.AddParameter("folderId", folderId.Value, ParameterType.QueryString);
            return ReadBson<SlotInfo>(Client.Execute(request), true)?.DowngradeIfNeeded();
        }

        /// <summary>
        /// The details of every image of the files; folderId keeps only files in that folder.
        /// </summary>
        public List<SlotInfo> GetSlotInfos(IEnumerable<long> fileIds, long? folderId, PerDbInfo db)
        {
            return ReadBson<List<SlotInfo>>(Client.Execute(SlotInfosRequest(fileIds, folderId, db)), false);
        }

        public async Task<List<SlotInfo>> GetSlotInfosAsync(IEnumerable<long> fileIds, PerDbInfo db, CancellationToken cancellation)
        {
            return ReadBson<List<SlotInfo>>(await Client.ExecuteTaskAsync(SlotInfosRequest(fileIds, null, db), cancellation).ConfigureAwait(false), false);
        }

        #endregion

        #region hash tree

        /// <summary>
        /// The name of the entry stored under the hash, or with an index that of its preview
        /// image; null when there is none.
        /// </summary>
        public string GetHashTreeName(byte[] hash, int? index = null)
        {
            var request = new RestRequest("hashtree/{hash}/name").AddParameter("hash", ToHex(hash), ParameterType.UrlSegment);
            if (index != null)
                request.AddParameter("index", index.Value, ParameterType.QueryString);
            var response = Client.Execute(request);
            return response.StatusCode == HttpStatusCode.NotFound ? null : Check(response).Content;
        }

        /// <summary>
        /// Stores the content under the name it came from. The server computes the hash, which is
        /// handed back through hash; the entry's name is returned.
        /// </summary>
        public string IntegrateIntoHashTree(Stream input, string name, ref byte[] hash)
        {
            HashTreeIntegrationResult result;
            using (var response = Send("POST", "hashtree?name=" + Uri.EscapeDataString(name), input))
                result = FromBson<HashTreeIntegrationResult>(ReadChecked(response));
            hash = result.Hash;
            return result.Name;
        }

        /// <summary>
        /// The sources of the entry; null when there is no entry of that name.
        /// </summary>
        public IHashTreeSourceReference[] GetHashTreeReferences(string base54Name)
        {
            var request = new RestRequest("hashtree/names/{name}/references").AddParameter("name", base54Name, ParameterType.UrlSegment);
            return ReadBson<List<HashTreeSourceReference>>(Client.Execute(request), true)?.ToArray<IHashTreeSourceReference>();
        }

        public void StorePreviewImageInHashTree(byte[] hash, Stream preview, int index)
        {
            using (var response = Send("PUT", $"hashtree/{ToHex(hash)}/previews/{index}", preview))
                ReadChecked(response);
        }

        /// <summary>
        /// The entry's content, or with an index its preview image, as the server's response with
        /// any status (404 when there is none); the caller disposes it.
        /// </summary>
        public HttpWebResponse LoadFromHashTree(byte[] hash, int? index)
        {
            return Send("GET", $"hashtree/{ToHex(hash)}" + (index == null ? string.Empty : "?index=" + index), null);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Null on 404 (no such resource).
        /// </summary>
        protected T GetBson<T>(string resource)
        {
            return ReadBson<T>(Client.Execute(new RestRequest(resource)), true);
        }

        protected static IRestRequest AddDbName(IRestRequest request, PerDbInfo db)
        {
            if (db?.Name != null)
                request.AddParameter("db", db.Name, ParameterType.QueryString);
            return request;
        }

        private static IRestRequest IntegrationRequest(long categoryId, string subResource, Method method)
        {
            return new RestRequest("categories/{id}/integration" + subResource, method)
                .AddParameter("id", categoryId, ParameterType.UrlSegment);
        }

        private static IRestRequest SlotInfosRequest(IEnumerable<long> fileIds, long? folderId, PerDbInfo db)
        {
            var query = new SlotInfoQuery { FileIds = fileIds.ToList(), FolderId = folderId };
            return AddBson(AddDbName(new RestRequest("slots/infos", Method.POST), db), query);
        }

        private static IRestRequest AddBson(IRestRequest request, object body)
        {
            return request.AddParameter(BsonContentType, ToBson(body), ParameterType.RequestBody);
        }

        private static IRestResponse Check(IRestResponse response)
        {
            if (response.ResponseStatus != ResponseStatus.Completed)
                throw new WebException($"{response.Request.Method} {response.ResponseUri}: {response.ErrorMessage}", response.ErrorException);
            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                throw new WebException($"{response.Request.Method} {response.ResponseUri}: {(int)response.StatusCode} {response.StatusDescription} {response.Content}");
            return response;
        }

        private static T ReadBson<T>(IRestResponse response, bool notFoundGivesNull)
        {
            if (notFoundGivesNull && response.StatusCode == HttpStatusCode.NotFound)
                return default(T);
            return FromBson<T>(Check(response).RawBytes);
        }

        public static byte[] ToBson(object value)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BsonDataWriter(ms))
                    JsonSerializer.CreateDefault().Serialize(writer, value);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A list is read from a root array.
        /// </summary>
        public static T FromBson<T>(byte[] bson)
        {
            var isList = typeof(IEnumerable).IsAssignableFrom(typeof(T)) && !typeof(IDictionary).IsAssignableFrom(typeof(T));
            using (var reader = new BsonDataReader(new MemoryStream(bson)) { ReadRootValueAsArray = isList })
                return JsonSerializer.CreateDefault().Deserialize<T>(reader);
        }

        private static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Streams the body, if any, and returns the response whatever its status.
        /// </summary>
        private HttpWebResponse Send(string method, string pathAndQuery, Stream body)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(BaseUri, pathAndQuery));
            request.Method = method;
            request.UserAgent = Client.UserAgent;
            request.Credentials = credentials;
            foreach (var header in CallerHeaders)
                request.Headers[header.Key] = header.Value;
            if (body != null)
            {
                request.ContentType = "application/octet-stream";
                request.AllowWriteStreamBuffering = false;
                if (body.CanSeek)
                    request.ContentLength = body.Length - body.Position;
                else
                    request.SendChunked = true;
                using (var requestStream = request.GetRequestStream())
                    body.CopyTo(requestStream);
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return response;
            }
        }

        private static byte[] ReadChecked(HttpWebResponse response)
        {
            using (var ms = new MemoryStream())
            {
                using (var stream = response.GetResponseStream())
                    stream.CopyTo(ms);
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                    throw new WebException($"{response.Method} {response.ResponseUri}: {(int)response.StatusCode} {response.StatusDescription} {Encoding.UTF8.GetString(ms.ToArray())}");
                return ms.ToArray();
            }
        }

        #endregion
    }
}
