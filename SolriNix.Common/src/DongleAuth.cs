/*
 * Declares the disposable, comparable description of a licensing dongle that can produce its
 * identifier and an XML request, plus an internal feature enumeration.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using SolriNix.Common.WMI;

namespace SolriNix.Common
{
    [CLSCompliant(false)]
    public interface IDongleInfo : IDisposable, IEquatable<IDongleInfo>
    {
        string Model { get; }
        ulong Size { get; }
        ICollection<DriveMapping> DriveMappings { get; }
        Guid GetDongleGuid();
        XElement BuildDongleRequest();
    }

    internal enum DortarenCommonFeature
    {
        LoadLicenseFromFile
    }
}
