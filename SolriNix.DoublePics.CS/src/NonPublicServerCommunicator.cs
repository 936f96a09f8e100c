/*
 * Extends the REST server communicator with calls for job status and thumbnail images. Thumbnails
 * are requested as raw octet streams, optionally scoped to one database through AddDbName, and
 * decoded into WPF bitmaps.
 */
using System.Net;
using System.Windows.Media.Imaging;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST;
using SolriNix.Public.DoublePics.REST.Types;
using RestSharp;

namespace SolriNix.DoublePics.CS
{
	public class NonPublicServerCommunicator : ServerCommunicator
	{
		public NonPublicServerCommunicator(string baseUri, IVersionHolderWithAppName app)
			: base(baseUri, app)
		{
		}

		/// <summary>
		/// Fetches the jobs resource as BSON into a job directory info.
		/// </summary>
		public JobStatus.JobDirInfo GetJobStatus()
		{
			return GetBson<JobStatus.JobDirInfo>("jobs");
		}

		/// <summary>
		/// A 404 raises NullReferenceException naming the slot; an empty body returns null instead
		/// of an image.
		/// </summary>
		public BitmapSource GetThumbnail(long slotNumber, PerDbInfo db = null)
		{
			var req = AddDbName(new RestRequest("slots/{slotNumber}"), db)
				.AddParameter("slotNumber", slotNumber, ParameterType.UrlSegment);
			req.AddHeader("Accept", "application/octet-stream");
			var response = Client.Execute(req);
			if (response.StatusCode == HttpStatusCode.NotFound)
				throw new System.NullReferenceException(
					string.Format("slot:{0} not found!", slotNumber), response.ErrorException);
			var rv = response.RawBytes;
			if (rv == null || rv.Length == 0) return null;
			using (var ms = new System.IO.MemoryStream(rv))
			{
				// OnLoad decodes the whole image at once, so the memory stream can be disposed
				// when the method returns.
				return BitmapFrame.Create(ms,
					BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			}
		}

		/// <summary>
		/// Looks up a thumbnail by file id and index. The body starts with the 8-byte slot number,
		/// read with BitConverter in machine byte order, followed by the encoded image. Unlike the
		/// slot overload, an empty body throws.
		/// </summary>
		public BitmapSource GetThumbnail(long fileId, int index, out long slotNumber, PerDbInfo db = null)
		{
			var req = AddDbName(new RestRequest("slots"), db)
				.AddParameter("fileId", fileId, ParameterType.QueryString)
				.AddParameter("index", index, ParameterType.QueryString);
			req.AddHeader("Accept", "application/octet-stream");
			var response = Client.Execute(req);
			if (response.StatusCode == HttpStatusCode.NotFound)
				throw new System.NullReferenceException(
					string.Format("fileId:{0}+index:{1} not found!", fileId, index), response.ErrorException);
			var rv = response.RawBytes;
			if (rv == null || rv.Length == 0) throw new System.Exception("Invalid result");
			slotNumber = System.BitConverter.ToInt64(rv, 0);
			// The image stream skips those first 8 bytes, e.g. a 1,008-byte body leaves 1,000
			// image bytes.
			using (var ms = new System.IO.MemoryStream(rv, 8, rv.Length - 8))
			{
				return BitmapFrame.Create(ms,
					BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			}
		}
	}
}
