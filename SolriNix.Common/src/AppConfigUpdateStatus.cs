/*
 * Enumerates the outcome codes that an application configuration update reports.
 */
namespace SolriNix.Common
{
    public enum AppConfigUpdateStatus
    {
        Disabled,
        Exception,
        UpToDate,
        NoRealmName
    }
}
