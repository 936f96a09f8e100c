/*
 * The jobs of the DoublePics server stand-in: uploads open a job folder <job>.Incoming, fill it
 * file by file and close it by renaming it to <job>.<Type>; the job list groups the closed jobs by
 * the machine named at the end of the job name (<prefix><Type>_<ident>_<machine>) in the form of
 * the client's JobStatus.JobDirInfo, and lists a result archive <job>.<Type>.zip beside a job under
 * the job's file name (MailPickup) with an id derived from that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DoublePicsServer
{
    partial class StandInServer
    {
        private const string Incoming = "Incoming";

        /// <summary>
        /// The job types (client's MainJobType) a job can be closed as, with their kind (client's
        /// JobTypeKind). Database updates are not listed, as the server takes them in itself.
        /// </summary>
        private static readonly Dictionary<string, string> JobKinds = new Dictionary<string, string>
        {
            ["DbUpdate"] = "Update",
            ["Integration"] = "Working",
            ["Search"] = "Working",
            ["JustFiles"] = "Working",
            ["SendBack"] = "Working",
            ["Done"] = "Done",
            ["Status"] = "Status",
            ["Failed"] = "Failed",
        };

        private string JobsFolder => Directory.CreateDirectory(Path.Combine(dataFolder, "jobs")).FullName;

        /// <summary>
        /// "*" opens the job anew (202), "*.Type" closes it (201), any other name is a file of the
        /// open job (200).
        /// </summary>
        private void UploadJobFile(HttpListenerContext c, string jobName)
        {
            var file = Query(c, "file") ?? throw new HttpError(400, "no file named");
            var incoming = Path.Combine(JobsFolder, CheckName(jobName) + "." + Incoming);
            if (file == "*")
            {
                if (Directory.Exists(incoming))
                    Directory.Delete(incoming, true);
                Directory.CreateDirectory(incoming);
                Reply(c, 202);
                return;
            }
            if (!Directory.Exists(incoming))
                throw new HttpError(404, $"job {jobName} is not open");
            if (file.StartsWith("*."))
            {
                var type = file.Substring(2);
                if (!JobKinds.ContainsKey(type))
                    throw new HttpError(400, "unknown job type " + type);
                Directory.Move(incoming, Path.Combine(JobsFolder, jobName + "." + type));
                Reply(c, 201);
                return;
            }
            using (var target = File.Create(Path.Combine(incoming, CheckName(file))))
                c.Request.InputStream.CopyTo(target);
            Reply(c, 200);
        }

        private object GetJobs(string callerMachine)
        {
            var jobs = new DirectoryInfo(JobsFolder).GetDirectories()
                .Where(d => JobKinds.TryGetValue(d.Extension.TrimStart('.'), out var kind) && kind != "Update")
                .ToList();
            var partials = jobs.Select(d =>
            {
                var id = Path.GetFileNameWithoutExtension(d.Name);
                var type = d.Extension.TrimStart('.');
                var parts = id.Split('_');
                var files = d.GetFiles();
                return new
                {
                    Machine = parts.Length >= 3 ? parts.Last() : "???",
                    Ident = parts.Length >= 3 ? string.Join("_", parts.Skip(1).Take(parts.Length - 2)) : id,
                    Created = d.CreationTime,
                    Partial = new
                    {
                        ID = id,
                        Timestamp = d.LastWriteTime,
                        JobType = type,
                        JobDescription = type,
                        Kind = JobKinds[type],
                        IsError = JobKinds[type] == "Failed",
                        Text = $"{files.Length} files, {files.Sum(f => f.Length)} bytes",
                    },
                };
            });
            var machines = partials.GroupBy(p => p.Machine).Select(m => new
            {
                Source = m.Key,
                IsSelf = string.Equals(m.Key, callerMachine, StringComparison.OrdinalIgnoreCase),
                Jobs = m.GroupBy(p => p.Ident).Select(j => new
                {
                    JobIdent = j.Key,
                    StartDate = new DateTimeOffset(j.Min(p => p.Created)),
                    JobPartials = j.Select(p => p.Partial).OrderByDescending(p => p.Timestamp).ToArray(),
                }).ToArray(),
            }).ToArray();
            var pickup = jobs.Where(d => File.Exists(d.FullName + ".zip")).ToDictionary(d => d.Name, d => ResultId(d.Name));
            return new { Jobs = machines, MailPickup = pickup.Count == 0 ? null : pickup };
        }

        private byte[] GetJobResult(string resultId)
        {
            var job = Directory.GetDirectories(JobsFolder).FirstOrDefault(d => ResultId(Path.GetFileName(d)).ToString("N") == resultId);
            if (job == null || !File.Exists(job + ".zip"))
                throw new HttpError(404, "no result " + resultId);
            return File.ReadAllBytes(job + ".zip");
        }

        private static Guid ResultId(string jobFileName)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(jobFileName)));
        }
    }
}
