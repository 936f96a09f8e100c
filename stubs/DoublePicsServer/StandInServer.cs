/*
 * A stand-in for the DoublePics server (see Program): an HttpListener on 127.0.0.1 that answers
 * the requests of SolriNix.Public.DoublePics.REST.ServerCommunicator, one at a time, from its data
 * folder:
 *   status.json                  the server's settings in the status (StatusResult: operation
 *                                mode, primary database, default search parameters)
 *   jobs/<job>.<Type>/           the files of an uploaded job (<job>.Incoming/ while uploading)
 *   jobs/<job>.<Type>.zip        the result archive of that job, placed there from outside
 *   db/<name>/files.json         the files and their images (CatalogueEntry) of a database
 *   db/<name>/filters.json, categories.json, integration/<category id>.json
 *   hashtree/                    the hash tree (SolriNix.DoublePics.Core HashTreeStorage)
 * It runs no searches and evaluates no filter conditions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types.Status;

namespace DoublePicsServer
{
    public sealed partial class StandInServer : IDisposable
    {
        private readonly string dataFolder;
        private readonly HttpListener listener = new HttpListener();
        private Thread thread;
        private NetworkCredential requiredLogin;

        public StandInServer(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
        }

        public string BaseUri { get; private set; }

        /// <summary>
        /// When set, every request must log in with this user name and password (HTTP Basic).
        /// </summary>
        public NetworkCredential RequiredLogin
        {
            get => requiredLogin;
            set
            {
                requiredLogin = value;
                listener.AuthenticationSchemes = value == null ? AuthenticationSchemes.Anonymous : AuthenticationSchemes.Basic;
            }
        }

        public void Start(int port)
        {
            BaseUri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUri);
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true, Name = "DoublePicsServer" };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
            thread?.Join();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext c)
        {
            try
            {
                if (requiredLogin != null && !(c.User?.Identity is HttpListenerBasicIdentity login && login.Name == requiredLogin.UserName && login.Password == requiredLogin.Password))
                    throw new HttpError(401, "wrong user name or password");
                var rawPath = c.Request.RawUrl.Split('?')[0];
                var path = rawPath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                Route(c, path);
            }
            catch (HttpError ex)
            {
                Reply(c, ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                Reply(c, 500, ex.ToString());
            }
            finally
            {
                c.Response.Close();
            }
        }

        /// <summary>
        /// "*" in a pattern stands for any one segment.
        /// </summary>
        private void Route(HttpListenerContext c, string[] p)
        {
            bool Is(string method, params string[] pattern) =>
                c.Request.HttpMethod == method && p.Length == pattern.Length && pattern.Zip(p, (x, y) => x == "*" || x == y).All(b => b);

            if (Is("GET", "status"))
                Bson(c, GetStatus());
            else if (Is("GET", "jobs"))
                Bson(c, GetJobs(Caller(c, ServerCommunicator.MachineHeader)));
            else if (Is("PUT", "jobs", "*"))
                UploadJobFile(c, p[1]);
            else if (Is("GET", "jobs", "results", "*"))
                Reply(c, 200, GetJobResult(p[2]), "application/zip");
            else if (Is("GET", "filters"))
                Bson(c, LoadJson<object>(Path.Combine(DbFolder(c), "filters.json")) ?? new object[0]);
            else if (Is("GET", "categories"))
                Bson(c, LoadJson<object>(Path.Combine(DbFolder(c), "categories.json")) ?? new object[0]);
            else if (Is("GET", "categories", "*", "integration"))
                Bson(c, GetIntegration(c, p[1]));
            else if (Is("POST", "categories", "*", "integration", "values"))
                CreateIntegrationValue(c, p[1]);
            else if (Is("PUT", "categories", "*", "integration", "values"))
                Bson(c, RenameIntegrationValue(c, p[1]));
            else if (Is("POST", "categories", "*", "integration", "moves"))
                MoveIntegrationValue(c, p[1]);
            else if (Is("DELETE", "categories", "*", "integration", "values", "*"))
                RemoveIntegrationValue(c, p[1], long.Parse(p[4]));
            else if (Is("DELETE", "categories", "*", "integration", "jobs", "*"))
                Reply(c, 200, RemoveIntegrationJob(c, p[1], long.Parse(p[4])).ToString());
            else if (Is("GET", "categoryvalues", "*", "files"))
                Bson(c, GetCategoryValueFileIds(c, p[1]));
            else if (Is("POST", "files", "ids"))
                Bson(c, GetFileIds(c));
            else if (Is("GET", "slots", "info"))
                Bson(c, GetSlotInfo(c));
            else if (Is("POST", "slots", "infos"))
                Bson(c, GetSlotInfos(c));
            else if (Is("GET", "slots", "*"))
                Reply(c, 200, GetThumbnail(c, long.Parse(p[1])));
            else if (Is("GET", "slots"))
                Reply(c, 200, GetThumbnailWithSlotNumber(c));
            else if (Is("GET", "hashtree", "names", "*", "references"))
                Bson(c, GetHashTreeReferences(p[2]));
            else if (Is("GET", "hashtree", "*", "name"))
                Reply(c, 200, GetHashTreeName(c, p[1]));
            else if (Is("GET", "hashtree", "*"))
                SendHashTreeContent(c, p[1]);
            else if (Is("POST", "hashtree"))
                Bson(c, IntegrateIntoHashTree(c), 201);
            else if (Is("PUT", "hashtree", "*", "previews", "*"))
                StorePreviewImage(c, p[1], int.Parse(p[3]));
            else
                throw new HttpError(404, "no resource " + c.Request.HttpMethod + " " + string.Join("/", p));
        }

        private StatusResult GetStatus()
        {
            var status = LoadJson<StatusResult>(Path.Combine(dataFolder, "status.json")) ?? new StatusResult();
            status.ProtocolVersion = StatusResult.SupportedProtocolVersion;
            return status;
        }

        #region helpers

        private sealed class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }

        private static string Query(HttpListenerContext c, string name)
        {
            return c.Request.QueryString[name];
        }

        private static string Caller(HttpListenerContext c, string header)
        {
            var value = c.Request.Headers[header];
            return value == null ? null : Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// The folder of the database the request names, or else of the primary database.
        /// </summary>
        private string DbFolder(HttpListenerContext c)
        {
            var name = Query(c, "db") ?? GetStatus().PrimaryDb?.Name ?? throw new HttpError(404, "no database named and no primary database");
            var folder = Path.Combine(dataFolder, "db", CheckName(name));
            return Directory.Exists(folder) ? folder : throw new HttpError(404, "no database " + name);
        }

        /// <summary>
        /// Refuses names that would leave their folder.
        /// </summary>
        private static string CheckName(string name)
        {
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name == "..")
                throw new HttpError(400, "invalid name " + name);
            return name;
        }

        private static T LoadJson<T>(string file) where T : class
        {
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : null;
        }

        private static void SaveJson(string file, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static T ReadBson<T>(HttpListenerContext c)
        {
            using (var ms = new MemoryStream())
            {
                c.Request.InputStream.CopyTo(ms);
                return ServerCommunicator.FromBson<T>(ms.ToArray());
            }
        }

        private static void Bson(HttpListenerContext c, object value, int status = 200)
        {
            Reply(c, status, ServerCommunicator.ToBson(value), ServerCommunicator.BsonContentType);
        }

        private static void Reply(HttpListenerContext c, int status, string message = null)
        {
            Reply(c, status, Encoding.UTF8.GetBytes(message ?? string.Empty), "text/plain; charset=utf-8");
        }

        private static void Reply(HttpListenerContext c, int status, byte[] body, string contentType = "application/octet-stream")
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = contentType;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        #endregion
    }
}
