/*
 * The catalogue of the DoublePics server stand-in: the files and images of a database as listed in
 * its files.json, selected by folder (the folder a file lies in directly), by category value or by
 * id; and the integration structure of a category (integration/<category id>.json), in which the
 * caller creates, renames, moves and removes the values it owns and removes its jobs (with the
 * files of the job's folder).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types.Categories;
using SolriNix.Public.DoublePics.REST.Types.Files;
using SolriNix.Public.DoublePics.REST.Types.Filter;
using SolriNix.Public.DoublePics.REST.Types.Integration;
using SolriNix.Public.DoublePics.REST.Types.Slots;
using SolriNix.Public.DoublePics.REST.Types.Users;

namespace DoublePicsServer
{
    /// <summary>
    /// One image of a file (Index) in files.json, with the file's id and folder.
    /// </summary>
    internal sealed class CatalogueEntry : SlotInfo
    {
        public long FileId { get; set; }

        public long FolderId { get; set; }
    }

    partial class StandInServer
    {
        #region files and slots

        private static string FilesJson(string db) => Path.Combine(db, "files.json");

        private List<CatalogueEntry> LoadFiles(HttpListenerContext c) => LoadJson<List<CatalogueEntry>>(FilesJson(DbFolder(c))) ?? new List<CatalogueEntry>();

        private static List<RangeInfo<long>> ToRanges(IEnumerable<CatalogueEntry> entries)
        {
            return entries.Select(e => e.FileId).Distinct().OrderBy(id => id).CompressToRanges().ToList();
        }

        private List<RangeInfo<long>> GetFileIds(HttpListenerContext c)
        {
            var query = ReadBson<FileIdQuery>(c);
            var filter = query.Filter == null ? null : XElement.Parse(query.Filter);
            if (filter != null && (filter.HasElements || filter.HasAttributes))
                throw new HttpError(501, "the server stand-in evaluates no filter conditions");
            return ToRanges(LoadFiles(c).Where(e => query.FolderId == null || e.FolderId == query.FolderId));
        }

        private List<RangeInfo<long>> GetCategoryValueFileIds(HttpListenerContext c, string xmlId)
        {
            return ToRanges(LoadFiles(c).Where(e => e.Categories?.Any(cv => cv.XmlId == xmlId) == true));
        }

        private SlotInfo GetSlotInfo(HttpListenerContext c)
        {
            var fileId = long.Parse(Query(c, "fileId"));
            var index = int.Parse(Query(c, "index") ?? "0");
            var folderId = Query(c, "folderId");
            return LoadFiles(c).FirstOrDefault(e => e.FileId == fileId && e.Index == index && (folderId == null || e.FolderId == long.Parse(folderId)))
                   ?? throw new HttpError(404, $"no image {index} of file {fileId}");
        }

        private List<CatalogueEntry> GetSlotInfos(HttpListenerContext c)
        {
            var query = ReadBson<SlotInfoQuery>(c);
            var ids = new HashSet<long>(query.FileIds);
            return LoadFiles(c).Where(e => ids.Contains(e.FileId) && (query.FolderId == null || e.FolderId == query.FolderId)).ToList();
        }

        private byte[] GetThumbnail(HttpListenerContext c, long slotNumber)
        {
            var entry = LoadFiles(c).FirstOrDefault(e => e.SlotNumber == slotNumber) ?? throw new HttpError(404, "no slot " + slotNumber);
            return entry.Thumb ?? new byte[0];
        }

        /// <summary>
        /// The slot number (8 bytes, machine order) followed by the thumbnail.
        /// </summary>
        private byte[] GetThumbnailWithSlotNumber(HttpListenerContext c)
        {
            var entry = GetSlotInfo(c);
            return BitConverter.GetBytes(entry.SlotNumber).Concat(entry.Thumb ?? new byte[0]).ToArray();
        }

        #endregion

        #region integration

        private string IntegrationJson(HttpListenerContext c, string categoryId)
        {
            return Path.Combine(DbFolder(c), "integration", long.Parse(categoryId) + ".json");
        }

        private static List<IntegrationStructure> LoadIntegration(string file)
        {
            var tree = LoadJson<List<IntegrationStructure>>(file) ?? new List<IntegrationStructure>();
            IntegrationStructure.ConnectParents(tree);
            return tree;
        }

        private static IEnumerable<IntegrationStructure> Nodes(IEnumerable<IntegrationStructure> nodes)
        {
            return (nodes ?? Enumerable.Empty<IntegrationStructure>()).SelectMany(n => new[] { n }.Concat(Nodes(n.Children)));
        }

        private static IEnumerable<IntegrationPoint> Points(List<IntegrationStructure> tree) => Nodes(tree).Select(n => n.Point).Where(p => p != null);

        private static IEnumerable<IntegrationPointValue> Values(List<IntegrationStructure> tree) => Points(tree).SelectMany(p => p.Values ?? new List<IntegrationPointValue>());

        private static bool IsCaller(HttpListenerContext c, UserInfo owner)
        {
            return owner != null
                   && string.Equals(owner.Name, Caller(c, ServerCommunicator.UserHeader), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(owner.MachineName, Caller(c, ServerCommunicator.MachineHeader), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Letters and digits of the name, the runs between them joined by '-'.
        /// </summary>
        private static string SafeXmlId(string name)
        {
            return string.Join("-", Regex.Split(name, "[^A-Za-z0-9]+").Where(s => s.Length > 0));
        }

        private List<IntegrationStructure> GetIntegration(HttpListenerContext c, string categoryId)
        {
            var tree = LoadIntegration(IntegrationJson(c, categoryId));
            var withValuesAndJobs = bool.Parse(Query(c, "details") ?? "false");
            foreach (var point in Points(tree))
                if (withValuesAndJobs)
                    foreach (var value in point.Values ?? new List<IntegrationPointValue>())
                    {
                        if (value.Owner != null)
                            value.Owner.IsCaller = IsCaller(c, value.Owner);
                        foreach (var job in value.Jobs ?? new List<Integration>())
                            if (job.Owner != null)
                                job.Owner.IsCaller = IsCaller(c, job.Owner);
                    }
                else
                    point.Values = null;
            return tree;
        }

        /// <summary>
        /// 409 when the category already has a value of that XmlId.
        /// </summary>
        private void CreateIntegrationValue(HttpListenerContext c, string categoryId)
        {
            var file = IntegrationJson(c, categoryId);
            var tree = LoadIntegration(file);
            var wanted = ReadBson<NewIntegrationPointCategoryValue>(c);
            var point = Points(tree).FirstOrDefault(p => p.FolderId == wanted.FolderId) ?? throw new HttpError(404, "no integration point " + wanted.FolderId);
            var xmlId = SafeXmlId(wanted.Name);
            if (Values(tree).Any(v => v.XmlId == xmlId))
                throw new HttpError(409, "there is a value " + xmlId);
            var folderIds = Nodes(tree).Select(n => n.FolderId).Concat(Values(tree).SelectMany(v => (v.Jobs ?? new List<Integration>()).Select(j => j.FolderId).Concat(new[] { v.FolderId })));
            (point.Values ?? (point.Values = new List<IntegrationPointValue>())).Add(new IntegrationPointValue
            {
                XmlId = xmlId,
                Name = wanted.Name,
                FolderId = folderIds.Max() + 1,
                FullPath = point.FullPath + "/" + wanted.Name,
                Owner = new UserInfo { Name = Caller(c, ServerCommunicator.UserHeader), MachineName = Caller(c, ServerCommunicator.MachineHeader) },
                Jobs = new List<Integration>(),
            });
            SaveJson(file, tree);
            Bson(c, new CategoryValueInfo { UniqueId = Guid.NewGuid(), Name = wanted.Name, XmlId = xmlId }, 201);
        }

        /// <summary>
        /// 409 when the value was renamed meanwhile or another value has the new XmlId.
        /// </summary>
        private CategoryValueInfo RenameIntegrationValue(HttpListenerContext c, string categoryId)
        {
            var file = IntegrationJson(c, categoryId);
            var tree = LoadIntegration(file);
            var challenge = ReadBson<RenameValueChallenge>(c);
            var value = Values(tree).FirstOrDefault(v => v.XmlId == challenge.OldXmlId) ?? throw new HttpError(404, "no value " + challenge.OldXmlId);
            var xmlId = SafeXmlId(challenge.NewName);
            if (value.Name != challenge.OldName || Values(tree).Any(v => v != value && v.XmlId == xmlId))
                throw new HttpError(409, $"cannot rename {value.Name} to {challenge.NewName}");
            value.Name = challenge.NewName;
            value.XmlId = xmlId;
            value.FullPath = value.Parent.FullPath + "/" + value.Name;
            SaveJson(file, tree);
            return new CategoryValueInfo { UniqueId = challenge.UniqueId, Name = value.Name, XmlId = value.XmlId };
        }

        private void MoveIntegrationValue(HttpListenerContext c, string categoryId)
        {
            var file = IntegrationJson(c, categoryId);
            var tree = LoadIntegration(file);
            var move = ReadBson<IntegrationCategoryValueMoveInfo>(c);
            var source = Points(tree).FirstOrDefault(p => p.FolderId == move.SourceFolderId) ?? throw new HttpError(404, "no integration point " + move.SourceFolderId);
            var target = Points(tree).FirstOrDefault(p => p.FolderId == move.TargetFolderId) ?? throw new HttpError(404, "no integration point " + move.TargetFolderId);
            var value = source.Values?.FirstOrDefault(v => v.FolderId == move.ValueFolderId) ?? throw new HttpError(404, "no value " + move.ValueFolderId);
            source.Values.Remove(value);
            (target.Values ?? (target.Values = new List<IntegrationPointValue>())).Add(value);
            value.FullPath = target.FullPath + "/" + value.Name;
            SaveJson(file, tree);
            Reply(c, 200);
        }

        /// <summary>
        /// Only the owner removes a value, and only one without jobs.
        /// </summary>
        private void RemoveIntegrationValue(HttpListenerContext c, string categoryId, long folderId)
        {
            var file = IntegrationJson(c, categoryId);
            var tree = LoadIntegration(file);
            var value = Values(tree).FirstOrDefault(v => v.FolderId == folderId) ?? throw new HttpError(404, "no value " + folderId);
            if (!IsCaller(c, value.Owner))
                throw new HttpError(403, "only the owner removes a value");
            if (value.Jobs?.Count > 0)
                throw new HttpError(409, "the value has jobs");
            value.Parent.Values.Remove(value);
            SaveJson(file, tree);
            Reply(c, 200);
        }

        /// <summary>
        /// Only the owner removes a job; the files of the job's folder go with it, and their number
        /// is returned.
        /// </summary>
        private int RemoveIntegrationJob(HttpListenerContext c, string categoryId, long folderId)
        {
            var file = IntegrationJson(c, categoryId);
            var tree = LoadIntegration(file);
            var job = Values(tree).SelectMany(v => v.Jobs ?? new List<Integration>()).FirstOrDefault(j => j.FolderId == folderId) ?? throw new HttpError(404, "no job " + folderId);
            if (!IsCaller(c, job.Owner))
                throw new HttpError(403, "only the owner removes a job");
            job.Parent.Jobs.Remove(job);
            var files = LoadFiles(c);
            var removed = files.RemoveAll(e => e.FolderId == folderId);
            SaveJson(FilesJson(DbFolder(c)), files);
            SaveJson(file, tree);
            return removed;
        }

        #endregion
    }
}
