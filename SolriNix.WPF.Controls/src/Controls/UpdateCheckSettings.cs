/*
 * Settings that an application's settings object (IVersionHolderWithAppName.AppSettings) may
 * implement for UpdateChecker and HelpProvider. The members of UpdateCheckInterval above zero are
 * the days between two automatic checks.
 */
using System;

namespace SolriNix.WPF.Controls
{
    public enum UpdateCheckInterval
    {
        Disabled = -1,
        EveryRun = 0,
        Daily = 1,
        Weekly = 7
    }

    public interface IUpdateCheckInterval
    {
        UpdateCheckInterval UpdateCheckInterval { get; }

        DateTime LastUpdateCheck { get; set; }

        void Save();
    }

    public interface IChangelogInfo
    {
        string LastSeenChangeLogVersion { get; set; }

        void Save();
    }

    public interface IHelpProviderSettings
    {
        bool ForceOnlineHelpUsage { get; }
    }
}
