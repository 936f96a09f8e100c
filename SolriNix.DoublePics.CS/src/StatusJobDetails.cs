/*
 * Carries a status report as subject, message text and an error flag. The constructor sets all
 * three serialized members once, and they are read-only afterwards.
 */
using System.Runtime.Serialization;
using Constants = SolriNix.DoublePics.Core.Constants;

namespace SolriNix.DoublePics.CS
{
    [DataContract(Namespace = Constants.ConnectNamespaceUri)]
    public class StatusJobDetails : JobDetailsBase
    {
        public StatusJobDetails(string statusSubject, string statusMessage, bool isError)
        {
            StatusSubject = statusSubject;
            StatusMessage = statusMessage;
            IsError = isError;
        }

        [DataMember]
        public string StatusSubject { get; private set; }
        [DataMember]
        public string StatusMessage { get; private set; }
        [DataMember]
        public bool IsError { get; private set; }
    }
}
