/*
 * A settings contract that stores the contact name and email sent with error reports.
 */
using SolriNix.Public.Basics;

namespace SolriNix.Common
{
    public interface IExceptionReportingPersistentUserdata : ISettingsBase
    {
        string ExceptionReportingContactName { get; set; }
        string ExceptionReportingContactEmail { get; set; }
    }
}
