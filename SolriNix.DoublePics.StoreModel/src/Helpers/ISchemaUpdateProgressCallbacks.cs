/*
 * Receives schema-upgrade progress through write-only properties and answers, through
 * QueryAllowUpgrade, whether an upgrade between the given versions may run.
 */
using System;


namespace SolriNix.DoublePics.StoreModel.Helpers
{
    public interface ISchemaUpdateProgressCallbacks
    {
        int DbCodeVersion { set; }

        short DbVersion { set; }

        Int32? UpgradingToVersion { set; }
        Double? UpgradeStepProgressPercent { set; }

        bool QueryAllowUpgrade(int oldVersion, int newVersion, int minimumOlderVersion);
    }
}
