/*
 * The pixel MD5 of a frame: the MD5 of its pixel bytes (blue, green, red, alpha per pixel, row by
 * row), so the same picture saved in another file format still matches. A slot holds the 16 bytes;
 * GetAsGuid reads them as a Guid for sorting and grouping.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.CorePatterns.Storage;
using SolriNix.Public.DoublePics.REST.Types;

namespace SolriNix.DoublePics.CorePatterns
{
    [CLSCompliant(false)]
    public sealed class Md5Pattern : SlotFilePatternHandler<Md5PatternCompareOptions>
    {
        private const int Md5Size = 16;

        internal Md5Pattern(FileCreator fileCreator)
            : base(fileCreator, "MD5P", Md5Size)
        {
        }

        public override PatternHandlerThumbnailKind ThumbnailKind => PatternHandlerThumbnailKind.WithoutThumbnails;

        public override Md5PatternCompareOptions CreateOptions() => new Md5PatternCompareOptions { CompareRelevantCreatorOptionsID = "MD5" };

        public override unsafe bool Compare(MemoryLaneOffsets first, MemoryLaneOffsets second, Md5PatternCompareOptions options, out int totalDifference, out ImageOrientation orientation)
        {
            var a = (long*)first.Offsets[0];
            var b = (long*)second.Offsets[0];
            var equal = a[0] == b[0] && a[1] == b[1];
            totalDifference = equal ? 0 : 1;
            orientation = ImageOrientation.Rotate0;
            return equal;
        }

        public unsafe Guid GetAsGuid(long slot)
        {
            var md5 = new byte[Md5Size];
            using (var handle = GetLockedSlotHandle(slot))
                Marshal.Copy((IntPtr)handle.Offsets[0], md5, 0, Md5Size);
            return new Guid(md5);
        }

        protected override unsafe void WritePattern(Pixel[] pixels, int width, int height, byte* slot)
        {
            var bytes = new byte[width * height * sizeof(Pixel)];
            fixed (Pixel* source = pixels)
                Marshal.Copy((IntPtr)source, bytes, 0, bytes.Length);
            using (var md5 = MD5.Create())
                Marshal.Copy(md5.ComputeHash(bytes), 0, (IntPtr)slot, Md5Size);
        }
    }
}
