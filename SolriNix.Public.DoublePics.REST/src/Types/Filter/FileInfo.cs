/*
 * A file of a server database as the server describes it: its path and size, its category values
 * and hashes, and its key in the server's hash tree. A SlotInfo adds the picture read from the file
 * (one image of it, by index) and the slot that holds the picture's pattern.
 */
using System.Collections.Generic;

namespace SolriNix.Public.DoublePics.REST.Types.Filter
{
    public class FileInfo
    {
        public string FullPath { get; set; }

        public long FileSize { get; set; }

        public List<CatValInfo> Categories { get; set; }

        public List<HashInfo> Hashes { get; set; }

        /// <summary>
        /// Null when the file is not in the server's hash tree.
        /// </summary>
        public byte[] HashTreeID { get; set; }
    }

    public class SlotInfo : FileInfo
    {
        public long SlotNumber { get; set; }

        /// <summary>
        /// The image of the file this slot holds; OtherImageCount counts the file's other images.
        /// </summary>
        public int Index { get; set; }

        public int OtherImageCount { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Format { get; set; }

        /// <summary>
        /// Where in the file the image lies (e.g. the position of a video frame); null for a plain
        /// picture.
        /// </summary>
        public double? Offset { get; set; }

        /// <summary>
        /// The encoded thumbnail when the server sends it along, else null.
        /// </summary>
        public byte[] Thumb { get; set; }

        /// <summary>
        /// A file the server could read no picture from comes without size; it is handed on as a
        /// plain FileInfo, so it is not shown as a picture.
        /// </summary>
        public FileInfo DowngradeIfNeeded()
        {
            if (Width > 0 && Height > 0)
                return this;
            return new FileInfo { FullPath = FullPath, FileSize = FileSize, Categories = Categories, Hashes = Hashes, HashTreeID = HashTreeID };
        }
    }

    public class CatValInfo
    {
        public string XmlId { get; set; }

        public string Category { get; set; }

        public string Value { get; set; }
    }

    public class HashInfo
    {
        public string Acronym { get; set; }

        public byte[] Value { get; set; }
    }
}
