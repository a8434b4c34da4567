// Stand-in for the Netimobiledevice library and the iPhone it talks to. These machines have no
// iPhone and no Apple usbmuxd, so the device is simulated: one USB device is connected while the
// environment variable EVVEVEX_STANDIN_DEVICE names a folder holding a device backup (Info.plist,
// Manifest.plist, Manifest.db and the hashed files). Its backup password starts as
// EVVEVEX_STANDIN_DEVICE_PASSWORD (unset: encryption off) and is then held in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Netimobiledevice.Lockdown;
using PListNet;
using PListNet.Nodes;

namespace Netimobiledevice
{
    public static class MobileDevice
    {
        public static UsbmuxLockdownClient CreateUsingUsbmux(string udid)
        {
            var folder = StandInDevice.Folder;
            if (folder == null || Path.GetFileName(folder) != udid)
            {
                throw new InvalidOperationException($"Device {udid} is not connected");
            }
            return new UsbmuxLockdownClient(folder);
        }
    }

    internal static class StandInDevice
    {
        /// <summary>
        /// Backup password of each simulated device, by folder, once it has been read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string?> Passwords = new();

        /// <summary>
        /// The connected device's folder, or null when none is connected.
        /// </summary>
        public static string? Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE");
                return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "Info.plist"))
                    ? Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)
                    : null;
            }
        }

        public static string? GetPassword(string folder) =>
            Passwords.GetOrAdd(folder, _ => Environment.GetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE_PASSWORD") is { Length: > 0 } password ? password : null);

        public static void SetPassword(string folder, string? password) => Passwords[folder] = password;
    }
}

namespace Netimobiledevice.Usbmuxd
{
    public enum UsbmuxdConnectionType
    {
        Usb,
        Network
    }

    public class UsbmuxdDevice
    {
        public string Serial { get; init; } = string.Empty;
        public UsbmuxdConnectionType ConnectionType { get; init; }
        public int DeviceId { get; init; }
    }

    public static class Usbmux
    {
        public static List<UsbmuxdDevice> GetDeviceList()
        {
            var folder = StandInDevice.Folder;
            return folder == null
                ? new List<UsbmuxdDevice>()
                : new List<UsbmuxdDevice> { new() { Serial = Path.GetFileName(folder), ConnectionType = UsbmuxdConnectionType.Usb, DeviceId = 1 } };
        }
    }
}

namespace Netimobiledevice.Lockdown
{
    /// <summary>
    /// The device's details, read from the Info.plist of its folder.
    /// </summary>
    public class UsbmuxLockdownClient : IDisposable
    {
        internal UsbmuxLockdownClient(string folder)
        {
            Folder = folder;
            using var stream = File.OpenRead(Path.Combine(folder, "Info.plist"));
            var info = PList.Load(stream) as DictionaryNode;
            string? Read(string key) => info != null && info.ContainsKey(key) && info[key] is StringNode node ? node.Value : null;
            DeviceName = Read("Device Name");
            ProductType = Read("Product Type");
            OsVersion = Read("Product Version");
            SerialNumber = Read("Serial Number");
        }

        internal string Folder { get; }
        public string? DeviceName { get; }
        public string? ProductType { get; }
        public string? OsVersion { get; }
        public string? SerialNumber { get; }

        public void Dispose()
        {
        }
    }
}
