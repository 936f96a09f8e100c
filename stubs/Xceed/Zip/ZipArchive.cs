// Stand-in for Xceed.Zip.ZipArchive: the root folder of a zip file kept in any AbstractFile. The
// work is handed on to DotNetZip. Each change rewrites the zip file at once, or, between
// BeginUpdate and EndUpdate, once at the end.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xceed.FileSystem;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using CompressionMethod = Xceed.Compression.CompressionMethod;

namespace Xceed.Zip
{
    public class ZipArchive : ZippedFolder, IBatchUpdateable
    {
        private readonly AbstractFile zipFile;

        /// <summary>Data of entries written since the last save; DotNetZip reads it when saving.</summary>
        private readonly List<Stream> pendingData = new List<Stream>();

        private ZipFile zip;
        private Stream source;
        private int updateDepth;
        private bool changed;

        /// <summary>The zip file need not exist yet; an empty or missing one gives an empty archive.</summary>
        public ZipArchive(AbstractFile zipFile)
            : base(null, string.Empty)
        {
            this.zipFile = zipFile;
        }

        /// <summary>Kept only: archives are always written as one file.</summary>
        public bool AllowSpanning { get; set; }

        public string Comment
        {
            get { return Zip.Comment ?? string.Empty; }
            set
            {
                Zip.Comment = value;
                Changed();
            }
        }

        public CompressionMethod DefaultCompressionMethod { get; set; } = CompressionMethod.Deflated;

        public CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.Normal;

        public TextEncoding DefaultTextEncoding { get; set; } = TextEncoding.OEM;

        public UnicodeUsagePolicy DefaultUnicodeUsagePolicy { get; set; } = UnicodeUsagePolicy.AsNecessary;

        /// <summary>Applies to files written later, and only while DefaultEncryptionPassword is set.</summary>
        public EncryptionMethod DefaultEncryptionMethod { get; set; } = EncryptionMethod.Compatible;

        public string DefaultEncryptionPassword { get; set; } = string.Empty;

        /// <summary>The WinZip AES key size in bits: 128 or 256.</summary>
        public int DefaultEncryptionStrength { get; set; } = 128;

        public string DefaultDecryptionPassword { get; set; } = string.Empty;

        public override string Name
        {
            get { return zipFile.Name; }
            set
            {
                Save();
                Unload();
                zipFile.Name = value;
            }
        }

        public override string FullName => zipFile.FullName;

        public override bool Exists => zipFile.Exists || changed;

        public override AbstractFolder ParentFolder => null;

        /// <summary>Writes the archive, empty when nothing was added.</summary>
        public override void Create()
        {
            Changed();
        }

        public override void Delete()
        {
            Unload();
            changed = false;
            zipFile.Delete();
        }

        public void BeginUpdate()
        {
            updateDepth++;
        }

        public void BeginUpdate(FileSystemEvents events, object userData)
        {
            BeginUpdate();
        }

        /// <summary>The outermost EndUpdate writes the archive.</summary>
        public void EndUpdate()
        {
            if (--updateDepth == 0)
                Save();
        }

        public void EndUpdate(FileSystemEvents events, object userData)
        {
            EndUpdate();
        }

        internal ZipEntry FindFileEntry(string path)
        {
            var entry = Zip[path];
            return entry == null || entry.IsDirectory ? null : entry;
        }

        /// <summary>The entries inside a folder path (ending with /), or the one file entry of a file path.</summary>
        internal IEnumerable<ZipEntry> EntriesAtOrBelow(string path)
        {
            return Zip.Entries.Where(entry => path.Length == 0 || (path.EndsWith("/")
                ? entry.FileName.StartsWith(path, StringComparison.OrdinalIgnoreCase)
                : entry.FileName.Equals(path, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        internal void RenameEntries(string path, string newPath)
        {
            foreach (var entry in EntriesAtOrBelow(path))
                entry.FileName = newPath + entry.FileName.Substring(path.Length);
            Changed();
        }

        internal void RemoveEntries(string path)
        {
            foreach (var entry in EntriesAtOrBelow(path))
                Zip.RemoveEntry(entry);
            Changed();
        }

        internal void AddFolderEntry(string path)
        {
            Zip.AddDirectoryByName(path.TrimEnd('/'));
            Changed();
        }

        /// <summary>Makes data the content of the file entry (keeping its comment), with the defaults.</summary>
        internal void SetEntryData(string path, Stream data)
        {
            var old = FindFileEntry(path);
            var comment = old?.Comment;
            if (old != null)
                Zip.RemoveEntry(old);

            data.Position = 0;
            pendingData.Add(data);
            var entry = Zip.AddEntry(path, data);
            entry.Comment = comment;
            entry.CompressionMethod = DefaultCompressionMethod == CompressionMethod.Stored
                ? Ionic.Zip.CompressionMethod.None
                : Ionic.Zip.CompressionMethod.Deflate;
            entry.CompressionLevel = DefaultCompressionLevel == CompressionLevel.Lowest ? Ionic.Zlib.CompressionLevel.BestSpeed
                : DefaultCompressionLevel == CompressionLevel.Highest ? Ionic.Zlib.CompressionLevel.BestCompression
                : Ionic.Zlib.CompressionLevel.Default;
            if (!string.IsNullOrEmpty(DefaultEncryptionPassword))
            {
                entry.Password = DefaultEncryptionPassword;
                entry.Encryption = DefaultEncryptionMethod == EncryptionMethod.Compatible ? EncryptionAlgorithm.PkzipWeak
                    : DefaultEncryptionStrength == 128 ? EncryptionAlgorithm.WinZipAes128
                    : EncryptionAlgorithm.WinZipAes256;
            }
            Changed();
        }

        internal Stream OpenEntry(ZipEntry entry)
        {
            return entry.UsesEncryption ? entry.OpenReader(DefaultDecryptionPassword) : entry.OpenReader();
        }

        internal void Changed()
        {
            changed = true;
            if (updateDepth == 0)
                Save();
        }

        /// <summary>The archive as last written, read when first needed.</summary>
        private ZipFile Zip
        {
            get
            {
                if (zip != null)
                    return zip;
                if (zipFile.Exists && zipFile.Size > 0)
                {
                    source = zipFile.OpenRead();
                    if (!source.CanSeek)
                    {
                        var copy = ForwardingStream.CreateTempStream();
                        using (source)
                            source.CopyTo(copy);
                        copy.Position = 0;
                        source = copy;
                    }
                    zip = ZipFile.Read(source, new ReadOptions { Encoding = NameEncoding });
                    if (zip.Count == 0)
                        zip.Comment = ReadCommentOfEmptyArchive(source);
                }
                else
                {
                    zip = new ZipFile();
                }
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                return zip;
            }
        }

        /// <summary>
        /// DotNetZip reads no comment from an archive without entries, so it is taken from the
        /// end-of-central-directory record (signature 0x06054b50, comment length at offset 20).
        /// </summary>
        private string ReadCommentOfEmptyArchive(Stream stream)
        {
            var data = new byte[stream.Length];
            stream.Position = 0;
            for (var offset = 0; offset < data.Length; )
                offset += stream.Read(data, offset, data.Length - offset);
            for (var i = data.Length - 22; i >= 0; i--)
                if (BitConverter.ToUInt32(data, i) == 0x06054b50)
                    return NameEncoding.GetString(data, i + 22, Math.Min(BitConverter.ToUInt16(data, i + 20), data.Length - i - 22));
            return null;
        }

        private Encoding NameEncoding => DefaultTextEncoding == TextEncoding.OEM
            ? Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            : Encoding.Default;

        /// <summary>
        /// Names and comments are stored in the text encoding; with AsNecessary, those it cannot
        /// hold are stored in UTF-8 (flagged as such).
        /// </summary>
        private Encoding EncodingFor(string text)
        {
            var encoding = NameEncoding;
            return DefaultUnicodeUsagePolicy == UnicodeUsagePolicy.Never
                || encoding.GetString(encoding.GetBytes(text)) == text ? encoding : Encoding.UTF8;
        }

        /// <summary>
        /// Writes the archive into a temporary file, then copies that over the zip file, so
        /// unchanged entries can still be read from the old content while saving.
        /// </summary>
        private void Save()
        {
            if (!changed)
                return;
            foreach (var entry in Zip.Entries)
            {
                entry.AlternateEncoding = EncodingFor(entry.FileName + entry.Comment);
                entry.AlternateEncodingUsage = ZipOption.Always;
            }
            Zip.AlternateEncoding = EncodingFor(Zip.Comment ?? string.Empty);
            Zip.AlternateEncodingUsage = ZipOption.Always;
            using (var saved = ForwardingStream.CreateTempStream())
            {
                Zip.Save(saved);
                Unload();
                if (!zipFile.Exists)
                    zipFile.Create();
                saved.Position = 0;
                using (var output = zipFile.OpenWrite(true))
                    saved.CopyTo(output);
            }
            changed = false;
        }

        private void Unload()
        {
            zip?.Dispose();
            zip = null;
            source?.Dispose();
            source = null;
            foreach (var data in pendingData)
                data.Dispose();
            pendingData.Clear();
        }
    }
}
