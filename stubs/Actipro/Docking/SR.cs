// Stand-in for Actipro's Docking string resources (ActiproSoftware.Products.Docking.SR): custom
// captions set by name; the stand-in's tab close button takes its tooltip from here.
using System.Collections.Generic;

namespace ActiproSoftware.Products.Docking
{
    public enum SRName
    {
        CaptionControlCloseButtonTT,
        DockSiteAutoHideSendToMenu,
        DockSiteCloseSendToMenu,
        DockSiteDockAsDocumentSendToMenu,
        DockSiteDockSendToMenu,
        DockSiteFloatSendToMenu,
        DockSiteHorizontalGroupSendToMenu,
        DockSiteOptionsSendToMenu,
        DockSiteVerticalGroupSendToMenu,
        TabGroupAutoHideCommand,
        TabGroupCloseAllButThisCommand,
        TabGroupCloseAllCommand,
        TabGroupConfigRoundedHeadersCommand,
        TabGroupPinCommand,
        TabStripCloseAllButtonTT,
        WindowStripAutoHideAllCommand,
        WindowStripCloseAllCommand,
        WindowStripGroup1,
        WindowStripGroup2
    }

    public static class SR
    {
        private static readonly Dictionary<string, string> customStrings = new Dictionary<string, string>();

        public static void SetCustomString(string name, string value)
        {
            customStrings[name] = value;
        }

        /// <summary>
        /// Without a custom string this stub returns the caller's default text, where the library's
        /// SR gives its own built-in resource text for the name.
        /// </summary>
        internal static string GetString(SRName name, string defaultText)
        {
            return customStrings.TryGetValue(name.ToString(), out var text) ? text : defaultText;
        }
    }
}
