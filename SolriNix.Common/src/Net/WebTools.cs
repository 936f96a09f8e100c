/*
 * Lazily downloads an XML document with caching off and gzip accepted, yielding typed items as
 * they are parsed; nothing is fetched until enumeration starts, and stopping early disposes the
 * reader, stream and client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Xml;

namespace SolriNix.Common.Net {
	public static class WebTools {
		public static IEnumerable<T> LazyEnumerateItems<T>(Uri address, Action<XmlReader> skippedNodeHandler = null, Action<XmlReader, Exception> problemHandler = null, Action<WebHeaderCollection> requestHeaderCustomization = null)
			where T : class {
			using (var client = new WebClientWithCompressionSupport()) {
				client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

				// The caller's header changes must come before OpenRead, which builds the request
				// from these headers.
				requestHeaderCustomization?.Invoke(client.Headers);

				using (Stream stream = client.OpenRead(address))
				{
					if (stream == null)
						yield break;

					using (var xmlReader = XmlReader.Create(stream))
					{
						foreach (T item in xmlReader.LazyEnumerateItems<T>(skippedNodeHandler, problemHandler))
							yield return item;
					}
				}

				client.CancelAsync();
			}
		}
	}
}
