/*
 * The hash tree of the DoublePics server stand-in, kept by SolriNix.DoublePics.Core's
 * HashTreeStorage in the data folder's hashtree/: entries are addressed by their hash (hex) or by
 * their name, hold the content and preview images by index, and record each upload under the
 * uploaded name on behalf of the calling machine.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types.HashTree;
using SolriNix.VirtualFileSystem;
using SolriNix.VirtualFileSystem.Interop.AlphaFS;

namespace DoublePicsServer
{
    partial class StandInServer
    {
        private HashTreeStorage hashTree;

        private HashTreeStorage HashTree => hashTree ?? (hashTree = new HashTreeStorage(Directory.CreateDirectory(Path.Combine(dataFolder, "hashtree")).FullName));

        private HashStorageFileBase GetEntry(string hashHex)
        {
            var hash = Enumerable.Range(0, hashHex.Length / 2).Select(i => Convert.ToByte(hashHex.Substring(2 * i, 2), 16)).ToArray();
            return HashTree.GetStorageFile(hash) ?? throw new HttpError(404, "no hash-tree entry " + hashHex);
        }

        /// <summary>
        /// The content, or with the query parameter index that preview image.
        /// </summary>
        private IVfsFile GetEntryFile(HttpListenerContext c, string hashHex)
        {
            var entry = GetEntry(hashHex);
            var index = Query(c, "index");
            IVfsFile file = index == null ? entry.GetVfsFile() : entry.GetPreviewImageFile(int.Parse(index));
            return file.Exists ? file : throw new HttpError(404, $"no {(index == null ? "content" : "preview " + index)} of {hashHex}");
        }

        private string GetHashTreeName(HttpListenerContext c, string hashHex)
        {
            var file = GetEntryFile(c, hashHex);
            return Query(c, "index") == null ? GetEntry(hashHex).Base54Name : file.Name;
        }

        private void SendHashTreeContent(HttpListenerContext c, string hashHex)
        {
            using (var content = GetEntryFile(c, hashHex).OpenRead(FileShare.Read))
            {
                c.Response.ContentType = "application/octet-stream";
                c.Response.ContentLength64 = content.Length;
                content.CopyTo(c.Response.OutputStream);
            }
        }

        private HashTreeIntegrationResult IntegrateIntoHashTree(HttpListenerContext c)
        {
            var name = Query(c, "name") ?? throw new HttpError(400, "no name");
            var upload = Path.Combine(Directory.CreateDirectory(Path.Combine(dataFolder, "uploads")).FullName, Guid.NewGuid().ToString("N"));
            try
            {
                using (var target = File.Create(upload))
                    c.Request.InputStream.CopyTo(target);
                byte[] hash = null;
                HashStorageFileBase entry;
                using (var input = new LongPathVfsFile(upload).OpenRead(FileShare.Read))
                    entry = HashTree.IntegrateAndReturnStorageLocation(input, false, ref hash, new HashStorageSourceReference(name, Caller(c, ServerCommunicator.MachineHeader)));
                return new HashTreeIntegrationResult { Name = entry.Base54Name, Hash = hash };
            }
            finally
            {
                File.Delete(upload);
            }
        }

        private void StorePreviewImage(HttpListenerContext c, string hashHex, int index)
        {
            GetEntry(hashHex).InsertPreviewImageFile(c.Request.InputStream, index);
            Reply(c, 200);
        }

        /// <summary>
        /// Names are at least four characters (two levels and the leaf).
        /// </summary>
        private object GetHashTreeReferences(string base54Name)
        {
            var entry = base54Name.Length < 4 ? null : HashTree.GetStorageFile(base54Name);
            if (entry == null)
                throw new HttpError(404, "no hash-tree entry " + base54Name);
            return entry.References.Select(r => new HashTreeSourceReference
            {
                FileName = r.FileName,
                IntegrationCounter = r.IntegrationCounter,
                CreationTime = r.CreationTime,
                CreationMachineName = r.CreationMachineName,
                OnBehalfOfMachineName = r.OnBehalfOfMachineName,
                CreationUser = r.CreationUser,
            }).ToList();
        }
    }
}
