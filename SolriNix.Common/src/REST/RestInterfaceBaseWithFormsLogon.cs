/*
 * Logs on with a username and password in the constructor: it posts a URL-encoded form to the
 * logon address and deserializes the JSON reply into LogonResult. Because the request comes from
 * the cookie-keeping base, any session cookie set by the logon reply is sent with every later
 * call, and those calls resolve relative to the logon address.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SolriNix.Common.REST
{
    /// <summary>
    /// Base class for performing forms-logon with username and password <br/>
    /// as the first steps of communication with a REST service.
    /// </summary>
    /// <typeparam name="TLogonResult">The datatype of the logon result.</typeparam>
    /// <remarks>
    /// Requires <see cref="RestInterfaceWithCookies"/> being used as base class.
    /// </remarks>
    public class RestInterfaceBaseWithFormsLogon<TLogonResult> : RestInterfaceWithCookies
    {
        private readonly TLogonResult logonResult;

        public RestInterfaceBaseWithFormsLogon(string logonUri, string userName, string password,
            string userNameFieldName = "UserName", string passwordFieldName = "Password")
            : base(logonUri)
        {
            // An empty relative path posts to the logon address itself, which is also this
            // instance's base address from now on.
            var request = BuildRequest(string.Empty, forceJsonResult: true, method: WebRequestMethods.Http.Post);
            // UTF8Encoding(false) writes no byte-order mark, so the form body starts directly with
            // the first field name.
            var encoding = new UTF8Encoding(false);

            request.ContentType = "application/x-www-form-urlencoded; charset=" + encoding.HeaderName;
            using (var postDataStream = request.GetRequestStream())
            {
                using (var streamWriter = new StreamWriter(postDataStream, encoding))
                {
                    // Only the values are escaped; the field names are written as given, so they
                    // must already be valid form keys.
                    streamWriter.Write("{0}={1}&{2}={3}", userNameFieldName, Uri.EscapeDataString(userName), passwordFieldName, Uri.EscapeDataString(password));
                }
            }

            using (var response = (HttpWebResponse) request.GetResponse())
            {
                // Network, status and JSON errors propagate out of the constructor, so a failed
                // logon leaves no instance behind.
                ReadJson(response, out logonResult);
            }
        }

        public TLogonResult LogonResult { get { return logonResult; } }
    }
}
