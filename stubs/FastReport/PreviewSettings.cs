// Stand-in for FastReport .NET's PreviewSettings and PreviewButtons (values as in FastReport).
// The stand-in's preview is a PDF file, which has no toolbar, so the buttons are only kept.
using System;

namespace FastReport
{
    [Flags]
    public enum PreviewButtons
    {
        Edit = 256,
        All = 0xEFFF
    }

    public class PreviewSettings
    {
        public PreviewButtons Buttons { get; set; } = PreviewButtons.All;
    }
}
