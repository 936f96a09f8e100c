/*
 * Features of this library whose use is counted by the anonymous usage collector.
 */
namespace SolriNix.WPF.Controls
{
    public enum WpfCclFeature
    {
        HelpTopic,
        ManualUpdateCheck,
        OpenUpdateDownloadUri,
        SaveErrorReportToFile,
        SetDialogResultTrue
    }
}
