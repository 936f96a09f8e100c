/*
 * Read-only outcome of a status check that only this assembly can create.
 */
using System;

namespace SolriNix.Common
{
    public class ServiceAvailabilityResult
    {
        internal ServiceAvailabilityResult(ServiceAvailability status, String message, Uri detailsUrl)
        {
            this.Status = status;
            this.Message = message;
            this.DetailsUrl = detailsUrl;
        }

        public ServiceAvailability Status { get; private set; }
        public String Message { get; private set; }
        /// <summary>
        /// Null when the status document has no DetailsUrl attribute or the check failed.
        /// </summary>
        public Uri DetailsUrl { get; private set; }
    }
}
