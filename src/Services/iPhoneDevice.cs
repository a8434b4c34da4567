using System;

namespace EvveVex.Services
{
    /// <summary>
    /// Represents a connected iPhone/iPad device (macOS-specific)
    /// </summary>
    public class iPhoneDevice
    {
        // Device identifiers
        public string UDID { get; set; } = string.Empty; // Unique Device Identifier
        /// <summary>
        /// Free text set on the device, so it is not unique; UDID is the identifier.
        /// </summary>
        public string DeviceName { get; set; } = string.Empty; // User-assigned name (e.g., "My iPhone")

        // Device information
        public string DeviceModel { get; set; } = string.Empty; // e.g., "iPhone14,2"
        public string iOSVersion { get; set; } = string.Empty; // e.g., "17.2.1"
        public string SerialNumber { get; set; } = string.Empty;

        // Connection state
        public bool IsLocked { get; set; }
        /// <summary>
        /// Set when the device reports that this computer is trusted; false until then.
        /// </summary>
        public bool IsTrusted { get; set; } // Has user trusted this computer?
    }

    /// <summary>
    /// Progress information during backup
    /// </summary>
    public class BackupProgress
    {
        /// <summary>
        /// The scale, 0 to 1 or 0 to 100, is set by whoever fills it in, not by this class.
        /// </summary>
        public double PercentComplete { get; set; }
        public string CurrentFile { get; set; } = string.Empty;
        public long BytesTransferred { get; set; }
        /// <summary>
        /// Can be zero before the size is known, so a ratio of BytesTransferred to TotalBytes must
        /// guard against dividing by zero.
        /// </summary>
        public long TotalBytes { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
    }
}
