/*
 * Wraps a USB disk drive found through WMI as a licence dongle. The dongle's identity is one
 * fingerprint string, built from the drive's PNP device id, signature and size. The GUID, the
 * encrypted licence request and equality checks all derive from that fingerprint, so two wrappers
 * of the same drive agree. Each instance owns its DiskDrive until Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.Common.WMI;
using Licensing;

namespace DongleLicensing
{
    /// <summary>
    /// Gives access to usefull informations about dongles.
    /// </summary>
    internal sealed class DiskDongle : IDongleInfo
    {
        readonly DiskDrive _diskDrive;
        /// <summary>
        /// Stays null until DriveMappings is first read, and is reset to null again by Dispose.
        /// </summary>
        ICollection<DriveMapping> _driveMappings;

        DiskDongle(DiskDrive diskDrive)
        {
            _diskDrive = diskDrive;
        }

        /// <summary>
        /// A missing signature formats as an empty field, so the result takes the form "id||size"
        /// instead of "id|sig|size".
        /// </summary>
        public string ComputeFingerprint()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1}|{2}",
                _diskDrive.PNPDeviceID,
                _diskDrive.IsSignatureNull ? (uint?)null : _diskDrive.Signature,
                _diskDrive.Size);
        }
            
        /// <summary>
        /// Gets disk drive model.
        /// </summary>
        /// <value>The model.</value>
        public string Model
        {
            get { return _diskDrive.Model; }
        }

        /// <summary>
        /// Gets disk drive size.
        /// <remarks>
        /// Size in bytes.
        /// </remarks>
        /// </summary>
        public ulong Size
        {
            get { return _diskDrive.Size; }
        }

        /// <summary>
        /// Gets the drive mappings of this dongle.
        /// </summary>
        public ICollection<DriveMapping> DriveMappings
        {
            // The mappings are built once and cached as a list, so later changes to the drive
            // letters are not reflected.
            get { return _driveMappings ?? (_driveMappings = DriveMapping.BuildMappings(_diskDrive).ToList()); }
        }

        /// <summary>
        /// Gets the <see cref="Guid"/> associated to this dongle.
        /// </summary>
        public Guid GetDongleGuid()
        {
            // Identical fingerprints always yield the same GUID, so the GUID stays stable for the
            // same drive.
            var byteData = Encoding.UTF8.GetBytes(ComputeFingerprint());

            using (var hasher = MD5.Create())
            {
                // MD5 produces exactly 16 bytes, which is the byte length the Guid constructor
                // requires.
                return new Guid(hasher.ComputeHash(byteData));
            }
        }

        XElement IDongleInfo.BuildDongleRequest()
        {
            var encryptedDongleId = null as string;

            var dongleId = ComputeFingerprint();

            using (var cryptoServiceProvider = LicenseCore.CreateRsaProvider())
            {
                var inBytes = Encoding.UTF8.GetBytes(dongleId);

                // Passing true selects OAEP padding.
                var outBytes = cryptoServiceProvider.Encrypt(inBytes, true);

                // The Base64 text is broken into lines of 76 characters.
                encryptedDongleId = Convert
                    .ToBase64String(outBytes, Base64FormattingOptions.InsertLineBreaks);
            }

            return new XElement("dongle",
                new XElement("uuid", GetDongleGuid()),
                new XElement("concr", encryptedDongleId));
        }

        void IDisposable.Dispose()
        {
            // The underlying WMI object is disposed first, then its wrapper.
            _diskDrive.LateBoundObject.Dispose();
            _diskDrive.Dispose();

            if (_driveMappings != null)
                _driveMappings.Clear();

            _driveMappings = null;
        }

        /// <summary>
        /// Returns <b>true</b> if this instance is equal to the given 
        /// <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The value.</param>
        bool IEquatable<IDongleInfo>.Equals(IDongleInfo value)
        {
            var tmp = value as DiskDongle;

            // Only another DiskDongle can match, so null or any other IDongleInfo implementation
            // gives false.
            return (null != tmp)
                && (tmp.ComputeFingerprint() == ComputeFingerprint());
        }

        /// <summary>
        /// Provides access to plugged dongles.
        /// </summary>
        internal static IEnumerable<IDongleInfo> EnumerateDongles()
        {
            // The enumeration is deferred, and every USB-interface disk is yielded. The caller
            // owns and must dispose each dongle.
            foreach (DiskDrive diskDrive in DiskDrive.GetInstances("InterfaceType='USB'"))
                yield return new DiskDongle(diskDrive);
        }
    }
}
