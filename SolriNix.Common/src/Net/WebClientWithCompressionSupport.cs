/*
 * Subclasses WebClient so each HTTP request it builds asks the runtime to decompress gzip and,
 * optionally, deflate responses.
 */
using System;
using System.Net;

namespace SolriNix.Common.Net {
	public class WebClientWithCompressionSupport : WebClient {
		private readonly bool gzip;
		private readonly bool deflate;

		public WebClientWithCompressionSupport(bool gzip = true, bool deflate = false) {
			this.gzip = gzip;
			this.deflate = deflate;
		}

		protected override WebRequest GetWebRequest(Uri address) {
			WebRequest request = base.GetWebRequest(address);

			// Only HttpWebRequest exposes AutomaticDecompression, so requests for other schemes
			// are returned exactly as the base class built them.
			if (!(request is HttpWebRequest webRequest))
				return request;

			if (deflate) {
				webRequest.AutomaticDecompression |= DecompressionMethods.Deflate;
			}
			if (gzip) {
				webRequest.AutomaticDecompression |= DecompressionMethods.GZip;
			}

			return webRequest;
		}
	}
}
