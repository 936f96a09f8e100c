/*
 * Makes every request built by this interface share one cookie container, so cookies set by one
 * response, such as a logon, are sent with the later calls.
 */
using System.Net;

namespace SolriNix.Common.REST
{
    /// <summary>
    /// A specialisation of <see cref="RestInterfaceBase"/> that remembers cookies.
    /// </summary>
    /// <remarks>
    /// Used by e.g. <see cref="RestInterfaceBaseWithFormsLogon{TLogonResult}"/>.
    /// </remarks>
    public class RestInterfaceWithCookies : RestInterfaceBase
    {
        private readonly CookieContainer cookieContainer;

        /// <summary>
        /// Initialized the interface to the REST endpoint.
        /// </summary>
        /// <param name="baseUri">The root location of the REST api.</param>
        public RestInterfaceWithCookies(string baseUri, CookieContainer container = null)
            : base(baseUri)
        {
            // Passing in an existing container lets several interfaces share the same cookies.
            cookieContainer = container ?? new CookieContainer();
        }

        /// <summary>
        /// Overrides <see cref="RestInterfaceBase.BuildRequest"/> to include a cookie container.
        /// </summary>
        protected sealed override HttpWebRequest BuildRequest(string relativeUri, bool forceJsonResult, string method)
        {
            var request = base.BuildRequest(relativeUri, forceJsonResult, method);
            request.CookieContainer = cookieContainer;
            return request;
        }
    }
}
