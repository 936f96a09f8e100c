// Stand-ins for Actipro's docking event arguments: the windows a dock site closes (with Cancel for
// WindowsClosing) and the host of a floating window that opens.
using System;
using System.Collections.Generic;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public class DockingWindowsEventArgs : EventArgs
    {
        public DockingWindowsEventArgs(IList<DockingWindow> windows)
        {
            this.Windows = windows;
        }

        public IList<DockingWindow> Windows { get; }

        public bool Cancel { get; set; }
    }

    public class FloatingWindowOpeningEventArgs : EventArgs
    {
        public DockHost DockHost { get; }
    }
}
