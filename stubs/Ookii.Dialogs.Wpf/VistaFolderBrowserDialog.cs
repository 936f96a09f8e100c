// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog: a folder picker shown through the
// WinForms FolderBrowserDialog, which shows Description above the folder tree. That dialog on
// .NET Framework has a fixed title, so UseDescriptionForTitle is kept but changes nothing.
using System;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public sealed class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        public string SelectedPath { get; set; } = string.Empty;

        public bool ShowNewFolderButton { get; set; } = true;

        public bool UseDescriptionForTitle { get; set; }

        public bool? ShowDialog()
        {
            return ShowDialog(null);
        }

        /// <summary>
        /// True when a folder was chosen (then in SelectedPath), false when cancelled.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new Forms.FolderBrowserDialog
                                {
                                    Description = Description,
                                    SelectedPath = SelectedPath,
                                    ShowNewFolderButton = ShowNewFolderButton
                                })
            {
                var result = owner == null
                                 ? dialog.ShowDialog()
                                 : dialog.ShowDialog(new OwnerHandle(new WindowInteropHelper(owner).Handle));
                if (result != Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private sealed class OwnerHandle : Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
