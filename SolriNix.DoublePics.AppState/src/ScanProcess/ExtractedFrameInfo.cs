/*
 * Bundles a bitmap frame with its frame index and image information as one value with read-only
 * fields.
 */
using System.Windows.Media.Imaging;
using SolriNix.DoublePics.LogicalModel.ScanProcess;

namespace SolriNix.DoublePics.AppState.ScanProcess
{
	internal struct ExtractedFrameInfo
	{
		public readonly BitmapFrame Frame;
		public readonly int FrameIndex;
		public readonly ImageInformation Info;

		public ExtractedFrameInfo(BitmapFrame frame, int frameIndex, ImageInformation info)
		{
			this.Frame = frame;
			this.FrameIndex = frameIndex;
			this.Info = info;
		}
	}
}
