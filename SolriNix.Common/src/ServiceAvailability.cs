/*
 * The states a service status document can report (its State attribute names one of them), plus
 * the outcomes of the check itself (DisabledBaseUri, UnknownService, CheckException).
 */
using System;
using System.ComponentModel;

namespace SolriNix.Common
{
    public enum ServiceAvailability
    {
        Unknown,
        UnknownService,
        Available,
        Offline,
        Connecting,
        NotConfigured,
        NoLicense,
        NoItunes,
        DisabledBaseUri,
        CheckException,
    }

    public class CheckCustomIdCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly ServiceAvailabilityResult result;

        public CheckCustomIdCompletedEventArgs(ServiceAvailabilityResult result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            this.result = result;
        }

        public ServiceAvailabilityResult Result
        {
            get { return this.result; }
        }
    }
}
