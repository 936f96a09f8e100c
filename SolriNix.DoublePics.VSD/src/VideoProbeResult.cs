/*
 * What the helper found out about a video: its format and its length in frames.
 */
using System.Runtime.Serialization;

namespace SolriNix.DoublePics.VSD
{
	[DataContract(Namespace = "urn:schemas-solrinix-de:vsd")]
	public class VideoProbeResult
	{
		/// <summary>
		/// Short name of the container and codec, e.g. "mov,mp4/h264".
		/// </summary>
		[DataMember]
		public string Mnemonic { get; set; }

		/// <summary>
		/// Length of the video stream in frames; may be fractional when computed from duration and
		/// frame rate.
		/// </summary>
		[DataMember]
		public double StreamLengthFrames { get; set; }
	}
}
