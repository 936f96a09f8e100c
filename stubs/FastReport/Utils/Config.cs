// Stand-in for FastReport .NET's FastReport.Utils.Config: the global report settings.
namespace FastReport.Utils
{
    public static class Config
    {
        public static PreviewSettings PreviewSettings { get; } = new PreviewSettings();
    }
}
