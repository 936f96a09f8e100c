/*
 * Asks a status server whether a remote service is available. A service id is built from the
 * endpoint URI; the id plus ".xml" is fetched relative to the configured base URI, and the Status
 * element of the returned document is read into a ServiceAvailabilityResult. The synchronous path
 * returns that result. The asynchronous path uses a WebClient and raises the static
 * CheckCustomIdCompleted event. Network, HTTP and document errors are turned into results rather
 * than thrown, with HTTP 404 reported as an unknown service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using SolriNix.Common.Configuration;
using JetBrains.Annotations;
using System.Xml;
using System.Xml.Linq;

namespace SolriNix.Common
{
    public static class ServiceAvailabilityCheck
    {
        internal const String DefaultBaseUri = "http://status.solrinix.de/";
        /// <summary>
        /// Only the Status element is looked up in this namespace; its State and DetailsUrl
        /// attributes are read unqualified.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.solrinix.de/GenericServiceEndpointStatus/2009";

        /// <summary>
        /// The event is static, so subscribers stay referenced until they unsubscribe, and it is
        /// raised with a null sender.
        /// </summary>
        public static event EventHandler<CheckCustomIdCompletedEventArgs> CheckCustomIdCompleted;

        public static ServiceAvailabilityResult CheckCustomId(String customId)
        {
            // A missing or empty setting disables the check, and a result is returned without any
            // network access.
            if (String.IsNullOrEmpty(SettingsSection.Instance.ServiceAvailabilityCheckBaseUri))
            {
                return new ServiceAvailabilityResult(
                    ServiceAvailability.DisabledBaseUri, 
                    "Service availability check is disabled (No BaseUri in Application.exe.config).", 
                    null);
            }

            var baseUri = new Uri(SettingsSection.Instance.ServiceAvailabilityCheckBaseUri);
            Uri uri = GetUriFromBaseUriPlusCustomId(customId, baseUri);

            try
            {
                var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip; // be compatible with IIS compression
                // Caching is bypassed so each check sees the current status file.
                httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                using (var response = httpRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var xmlReader = XmlReader.Create(stream))
                {
                    // An HTTP error status, a network failure or malformed XML throws here and is
                    // turned into a result by the catch below.
                    XDocument doc = XDocument.Load(xmlReader);
                    return GenerateResult(customId, doc);
                }
            }
            catch (Exception ex)
            {
                return GenerateExceptionResult(customId, ex);
            }
        }

        public static void CheckCustomIdAsync(String customId, Object userState)
        {
            // Without a base URI the check is disabled, as in CheckCustomId, which then answers
            // without any network access.
            if (String.IsNullOrEmpty(SettingsSection.Instance.ServiceAvailabilityCheckBaseUri))
            {
                CheckCustomIdCompleted.Fire(null, new CheckCustomIdCompletedEventArgs(CheckCustomId(customId), null, false, userState));
                return;
            }
            var baseUri = new Uri(SettingsSection.Instance.ServiceAvailabilityCheckBaseUri);
            var wc = new WebClient();
            // A one-element array lets the lambda refer to itself, so it can detach itself from
            // the WebClient inside its own body.
            DownloadStringCompletedEventHandler[] handler = new DownloadStringCompletedEventHandler[1];
            handler[0] = (sender, e) =>
            {
                wc.DownloadStringCompleted -= handler[0];

                try
                {
                    // e.UserState is the customId passed to DownloadStringAsync, while the
                    // caller's userState is captured by the lambda.
                    ServiceAvailabilityResult result;
                    try
                    {
                        result = e.Error != null
                            ? GenerateExceptionResult((String)e.UserState, e.Error)
                            : GenerateResult((String)e.UserState, XDocument.Parse(e.Result));
                    }
                    catch (Exception ex)
                    {
                        result = GenerateExceptionResult((String)e.UserState, ex);
                    }
                    var args = new CheckCustomIdCompletedEventArgs(
                        result, 
                        e.Error, 
                        e.Cancelled, 
                        userState);

                    CheckCustomIdCompleted.Fire(null, args);
                }
                finally
                {
                    // sender is the WebClient itself; it is disposed once the event has been
                    // raised.
                    DisposableHelpers.DisposeIfDisposableAndSetNull(ref sender);
                }
            };

            wc.DownloadStringCompleted += handler[0];
            // customId is passed as the user token so the completion handler gets it back in
            // e.UserState.
            wc.DownloadStringAsync(GetUriFromBaseUriPlusCustomId(customId, baseUri), customId);
        }

        [NotNull]
        public static ServiceAvailabilityResult Check([NotNull] Uri uri)
        {
            return CheckCustomId(CreateCustomIdFromUri(uri));
        }

        public static void CheckAsync(Uri uri, Object userState)
        {
            CheckCustomIdAsync(CreateCustomIdFromUri(uri), userState);
        }

        [NotNull]
        public static ServiceAvailabilityResult Check<TChannel>(ClientBase<TChannel> service) where TChannel : class
        {
            // Only the client's endpoint address is used; no channel is opened.
            return Check(service.Endpoint.Address.Uri);
        }

        public static void CheckAsync<TChannel>(ClientBase<TChannel> service, Object userState) where TChannel : class
        {
            CheckAsync(service.Endpoint.Address.Uri, userState);
        }

        [NotNull]
        private static Uri GetUriFromBaseUriPlusCustomId(string customId, Uri baseUri)
        {
            string filenameOnServer = customId + ".xml";
            // Relative resolution follows the Uri rules: if the base path does not end in '/', its
            // last segment is replaced instead of extended; the escaping turns characters such as
            // spaces into percent codes.
            return new Uri(baseUri, Uri.EscapeDataString(filenameOnServer));
        }

        [NotNull]
        private static ServiceAvailabilityResult GenerateResult(String customId, [NotNull] XDocument doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // A missing root, Status element or State attribute, an unknown state or a bad
            // DetailsUrl all end as a CheckException result carrying the exception's message.
            try
            {
                if (doc.Root == null) throw new XmlException("doc.Root is null");
                XElement statusElement = doc.Root.Element(Ns + "Status");
                if (statusElement == null) throw new XmlException("Status is null");
                XAttribute stateAttrib = statusElement.Attribute("State");
                if (stateAttrib == null) throw new XmlException("attribute State is null");

                // The state text is matched to a ServiceAvailability member ignoring case; a
                // numeric string also parses.
                var status = (ServiceAvailability)Enum.Parse(typeof(ServiceAvailability), stateAttrib.Value, true);

                Uri detailsUrl = null;
                XAttribute detailsUrlAttrib = statusElement.Attribute("DetailsUrl");
                if (detailsUrlAttrib != null)
                {
                    detailsUrl = new Uri(detailsUrlAttrib.Value);
                }

                // The message is the Status element's full text content.
                return new ServiceAvailabilityResult(status, statusElement.Value, detailsUrl);
            }
            catch (Exception ex)
            {
                return GenerateExceptionResult(customId, ex);
            }
        }

        [NotNull]
        private static String CreateCustomIdFromUri([NotNull] Uri uri)
        {
            // For host h, port 8443, scheme https and path /api/v1/Svc.svc this gives
            // "h:8443-https-api_v1_Svc.svc", and the ':' then becomes '~'; query and fragment are
            // not part of the id.
            var result = String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}-{1}-{2}", GetAuthorityFromUri(uri), uri.Scheme,
                uri.AbsolutePath.TrimStart('/').Replace("/", "_"));

            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars().Union(System.IO.Path.GetInvalidPathChars()).ToArray();
            // Each invalid character is replaced by its own '~', so two invalid characters in a
            // row give "~~".
            return String.Join("~", result.Split(invalidChars));
        }

        [NotNull]
        private static ServiceAvailabilityResult GenerateExceptionResult(String customId, Exception ex)
        {
            var webEx = ex as WebException;
            if (webEx != null)
            {
                using (var httpResponse = (HttpWebResponse)webEx.Response)
                // A 404 means the server holds no status file for this id.
                if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    DebuggerTools.Break("check variable 'filenameOnServer' (top of previous method on callstack), copy to clipboard, create file on server");
                    return new ServiceAvailabilityResult(
                        ServiceAvailability.UnknownService,
                        "No status info for: " + customId,
                        null);
                }
            }

            // Every other failure is reported as CheckException with the exception's message.
            return new ServiceAvailabilityResult(ServiceAvailability.CheckException, ex.Message, null);
        }

        [NotNull]
        private static String GetAuthorityFromUri(Uri uri)
        {
            // http on port 80 gives just the host, while port 8080 gives "host:8080".
            return uri.Host + (GetIsDefaultPort(uri) ? String.Empty : ":" + uri.Port);
        }

        private static Boolean GetIsDefaultPort(Uri uri)
        {
            // Port 0 also counts as default, so no port is added for it.
            return (uri.Port == 0)
                   || (Uri.UriSchemeHttp.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase) && uri.Port == 80)
                   || (Uri.UriSchemeHttps.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase) && uri.Port == 443);
        }
    }
}
