/*
 * Finds USB-connected iOS devices through usbmuxd, reads their identity over a lockdown
 * connection, and runs MobileBackup2 operations on them. Those operations probe whether backup
 * encryption is on, check a backup password, or write a full backup into the standard MobileSync
 * backup folder. Each device operation opens its own lockdown and backup-service connection from a
 * UDID and disposes it when done, so calls share no connection state. DetectDevices supplies the
 * UDIDs the other methods take. IsDriverInstalled looks for the Windows service first and falls
 * back to a trial device listing; progress goes to the console and, during backups, to an
 * IProgress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Netimobiledevice;
using Netimobiledevice.Backup;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Usbmuxd;

namespace EvveVex.Services
{
    /// <summary>
    /// Stateless: all members are static, and each call creates and disposes its own connections.
    /// </summary>
    public class iPhoneBackupService
    {
        /// <summary>
        /// Detects connected iPhone/iPad devices
        /// </summary>
        public static List<iPhoneDevice> DetectDevices()
        {
            var devices = new List<iPhoneDevice>();

            // A failure of the device listing itself is logged and rethrown wrapped in
            // troubleshooting text with the original as InnerException. A failure on one device is
            // logged and skipped, so one bad device does not hide the others.
            try
            {
                Console.WriteLine($"📱 Detecting connected devices...");

                // Try with Usbmuxd client
                var usbmuxDevices = Usbmux.GetDeviceList();
                Console.WriteLine($"  Checking {usbmuxDevices.Count} device(s) from Usbmux...");

                foreach (var device in usbmuxDevices)
                {
                    try
                    {
                        Console.WriteLine($"  Found device via Usbmux: {device.Serial}");
                        Console.WriteLine($"    ConnectionType: {device.ConnectionType}");
                        Console.WriteLine($"    DeviceId: {device.DeviceId}");

                        // Skip non-USB devices (like WiFi/network devices or old UDID format)
                        if (device.ConnectionType != UsbmuxdConnectionType.Usb)
                        {
                            Console.WriteLine($"    ⏭️ Skipping non-USB device (ConnectionType: {device.ConnectionType})");
                            continue;
                        }

                        Console.WriteLine($"  Connecting to device: {device.Serial}");
                        // GetDeviceInfo returns null instead of throwing when it cannot connect,
                        // so both the null branch and the catch below are needed.
                        var deviceInfo = GetDeviceInfo(device.Serial);
                        if (deviceInfo != null)
                        {
                            devices.Add(deviceInfo);
                            Console.WriteLine($"  ✅ {deviceInfo.DeviceName} ({deviceInfo.DeviceModel})");
                        }
                        else
                        {
                            Console.WriteLine($"  ⚠️ GetDeviceInfo returned null for {device.Serial}");
                        }
                    }
                    catch (Exception deviceEx)
                    {
                        Console.WriteLine($"  ⚠️ Could not get info for {device.Serial}: {deviceEx.Message}");
                        // Continue with other devices
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error detecting devices: {ex.Message}");
                throw new Exception(
                    $"Error detecting iPhone devices:\n\n{ex.Message}\n\n" +
                    $"Make sure:\n" +
                    $"• Your iPhone is connected via USB\n" +
                    $"• The device is unlocked\n" +
                    $"• You've tapped 'Trust This Computer' on your iPhone\n" +
                    $"• Apple Mobile Device USB Driver is installed", ex);
            }

            return devices;
        }

        /// <summary>
        /// Gets detailed information about a specific device
        /// </summary>
        private static iPhoneDevice GetDeviceInfo(string udid)
        {
            try
            {
                // Create lockdown client to read device information
                using var lockdown = MobileDevice.CreateUsingUsbmux(udid);

                // IsTrusted and IsLocked are fixed values, not read from the device; reaching this
                // line means the lockdown connection was created.
                var device = new iPhoneDevice
                {
                    UDID = udid,
                    IsTrusted = true,
                    IsLocked = false
                };

                // The property reads get their own try, so a failure after connecting still yields
                // a device with placeholder values instead of null.
                try
                {
                    // Read device properties using correct API
                    device.DeviceName = lockdown.DeviceName ?? "Unknown iPhone";
                    device.DeviceModel = lockdown.ProductType ?? "Unknown";
                    // OsVersion may be null, in which case the version shows as Unknown.
                    device.iOSVersion = lockdown.OsVersion?.ToString() ?? "Unknown";
                    device.SerialNumber = lockdown.SerialNumber ?? "Unknown";
                }
                catch (Exception infoEx)
                {
                    // SerialNumber is not reset here, so it keeps any value read before the
                    // failure, or the type's initial value.
                    Console.WriteLine($"  ⚠️ Could not get all device info: {infoEx.Message}");
                    // Set defaults if we can't get everything
                    device.DeviceName = "iPhone";
                    device.DeviceModel = "Unknown";
                    device.iOSVersion = "Unknown";
                }

                return device;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  ❌ Failed to connect to device {udid}: {ex.Message}");
                // Null tells DetectDevices that the connection failed; it logs this and leaves the
                // device out.
                return null;
            }
        }

        /// <summary>
        /// Checks if backup encryption is enabled on the device
        /// </summary>
        public static async Task<bool> IsBackupEncryptionEnabled(string udid)
        {
            // Encryption is detected by probing: a throwaway password is set and then removed.
            // Success means no password existed before. An error containing the text already
            // exists is taken to mean encryption is on. Every other failure, at either level,
            // returns false, so false means not enabled or could not tell.
            try
            {
                Console.WriteLine($"🔍 Checking backup encryption status for {udid}...");

                using var lockdown = MobileDevice.CreateUsingUsbmux(udid);
                using var mb2 = new Mobilebackup2Service(lockdown);

                try
                {
                    // Try to set a temporary password - if backup encryption is enabled already,
                    // this will fail or we can detect it
                    await mb2.SetBackupPassword("__test_password_check__");
                    try
                    {
                        // If this removal throws, the catch retries once over a fresh connection.
                        // If the retry throws too, the error goes to the catch at this level and
                        // is judged by the same already-exists text test.
                        await mb2.RemoveBackupPassword("__test_password_check__");
                    }
                    catch
                    {
                        // The probe password is on the device now; it is removed over a new
                        // connection, so the device is not left encrypted with it.
                        using var retryLockdown = MobileDevice.CreateUsingUsbmux(udid);
                        using var retryMb2 = new Mobilebackup2Service(retryLockdown);
                        await retryMb2.RemoveBackupPassword("__test_password_check__");
                    }

                    Console.WriteLine($"✅ No backup encryption enabled");
                    return false;
                }
                catch (Exception ex)
                {
                    // The decision rests on the error message text alone; any other wording, such
                    // as a timeout or a locked device, returns false.
                    if (ex.Message.Contains("already exists"))
                    {
                        Console.WriteLine($"✅ Backup encryption is enabled");
                        return true;
                    }

                    Console.WriteLine($"⚠️ Could not determine encryption status: {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error checking encryption status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Validates if the provided backup password is correct
        /// </summary>
        public static async Task<bool> ValidateBackupPassword(string udid, string password)
        {
            // Any exception, from connecting or from the change call, returns false, so false does
            // not tell a wrong password from an unreachable device.
            try
            {
                Console.WriteLine($"🔐 Validating backup password...");

                using var lockdown = MobileDevice.CreateUsingUsbmux(udid);
                using var mb2 = new Mobilebackup2Service(lockdown);

                try
                {
                    // Try to change the password to itself - this validates the password
                    await mb2.ChangeBackupPassword(password, password);

                    Console.WriteLine($"✅ Password is correct");
                    return true;
                }
                catch (Exception ex)
                {
                    // A wrong password and a device-side refusal both end here, with the device's
                    // message only logged.
                    Console.WriteLine($"❌ Password validation failed: {ex.Message}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error validating password: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Creates a full device backup
        /// </summary>
        /// <param name="udid">Device UDID</param>
        /// <param name="encrypted">Whether to encrypt the backup</param>
        /// <param name="password">Password for encrypted backups (required if encrypted=true)</param>
        /// <param name="progressCallback">Progress callback</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Path to the backup directory</returns>
        public static async Task<string> CreateBackupAsync(
            string udid,
            bool encrypted,
            string password,
            IProgress<BackupProgress> progressCallback,
            CancellationToken cancellationToken)
        {
            // Only encrypted backups need a password, and it is checked before any folder or
            // connection is created; an unencrypted backup ignores it.
            if (encrypted && string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Password is required for encrypted backups", nameof(password));
            }
            
            Console.WriteLine($"📦 Starting backup for device {udid}");
            Console.WriteLine($"   Encrypted: {encrypted}");
            // Logs only whether a password was given, never its value.
            Console.WriteLine($"   Password: {(string.IsNullOrEmpty(password) ? "No" : "Yes")}");

            // Get default backup directory
            string backupDirectory = GetBackupDirectory();
            // Each device gets one folder named by its UDID under the MobileSync root, so a repeat
            // backup of the same device writes into the same folder.
            string deviceBackupPath = Path.Combine(backupDirectory, udid);

            Console.WriteLine($"   Backup directory: {deviceBackupPath}");

            // Create backup directory if it doesn't exist
            Directory.CreateDirectory(deviceBackupPath);

            try
            {
                // Connect to device
                using var lockdown = MobileDevice.CreateUsingUsbmux(udid);
                Console.WriteLine($"✅ Connected to device via lockdown");

                // Create backup service
                using var mb2 = new Mobilebackup2Service(lockdown);
                Console.WriteLine($"✅ Created MobileBackup2 service");

                // Set up progress reporting
                mb2.Started += (s, e) =>
                {
                    Console.WriteLine($"🎬 Backup started");
                    // Each report is a new BackupProgress with only some fields set; the others
                    // keep the type's defaults.
                    progressCallback?.Report(new BackupProgress
                    {
                        PercentComplete = 0,
                        StatusMessage = "Backup started..."
                    });
                };

                mb2.Progress += (s, progress) =>
                {
                    Console.WriteLine($"📊 Progress: {progress.ProgressPercentage}%");
                    progressCallback?.Report(new BackupProgress
                    {
                        PercentComplete = progress.ProgressPercentage,
                        StatusMessage = $"Backing up data... {progress.ProgressPercentage}%"
                    });
                };

                mb2.FileReceived += (s, file) =>
                {
                    Console.WriteLine($"📄 Received: {file.File.DevicePath}");
                    // File reports set no PercentComplete, so it carries the type's default; only
                    // the Started, Progress and Completed handlers set a percentage.
                    progressCallback?.Report(new BackupProgress
                    {
                        CurrentFile = file.File.DevicePath,
                        StatusMessage = $"Backing up: {Path.GetFileName(file.File.DevicePath)}"
                    });
                };

                mb2.Completed += (s, e) =>
                {
                    Console.WriteLine($"🎉 Backup completed!");
                    progressCallback?.Report(new BackupProgress
                    {
                        PercentComplete = 100,
                        StatusMessage = "Backup complete!"
                    });
                };

                mb2.Error += (s, error) =>
                {
                    // Errors raised through this event are only logged and never reach the
                    // progress callback.
                    Console.WriteLine($"❌ Backup error: {error}");
                };

                // Try to set password FIRST if backup encryption is enabled
                if (encrypted && !string.IsNullOrEmpty(password))
                {
                    // Runs only for encrypted backups. An error containing already exists is
                    // logged and absorbed, so the backup goes on with whatever password the device
                    // already has, and the password passed in is not checked against it. Any other
                    // error is rethrown and ends in the generic catch below.
                    Console.WriteLine($"🔐 Checking backup encryption status...");
                    try
                    {
                        var passwordResult = await mb2.SetBackupPassword(password, cancellationToken);
                        Console.WriteLine($"🔐 Backup password set successfully: {passwordResult}");
                    }
                    catch (Exception pwEx)
                    {
                        // If backup encryption is already enabled, the device will use its own password
                        // and won't accept our password at all
                        if (pwEx.Message.Contains("already exists"))
                        {
                            Console.WriteLine($"ℹ️ Device already has backup encryption enabled");
                            Console.WriteLine($"ℹ️ Backup will use existing device password");
                            Console.WriteLine($"⚠️ Make sure you entered your EXISTING backup password!");
                        }
                        else
                        {
                            throw; // Re-throw if it's a different error
                        }
                    }
                }

                // Start backup
                Console.WriteLine($"🚀 Starting backup operation...");
                // The backup is written into the per-device folder and the cancellation token is
                // passed through to the backup service.
                await mb2.Backup(true, true, deviceBackupPath, cancellationToken);

                Console.WriteLine($"✅ Backup operation completed");
                return deviceBackupPath;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general handler and rethrown unwrapped, so
                // callers can tell a user cancel from a failure; TaskCanceledException derives
                // from OperationCanceledException and is handled here too.
                Console.WriteLine($"🛑 Backup cancelled by user");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Backup failed: {ex.Message}");
                Console.WriteLine($"   Stack trace: {ex.StackTrace}");

                // Check for device locked error
                if (ex.Message.Contains("Device locked") || ex.Message.Contains("ErrorCode</key>\n\t\t<integer>208"))
                {
                    // A lock during the transfer is recognised only by message text, either the
                    // phrase Device locked or the matched error-code fragment. Both get
                    // step-by-step instructions, with the original exception kept as
                    // InnerException.
                    throw new Exception(
                        $"Backup failed: Your iPhone locked during the backup.\n\n" +
                        $"To complete the backup:\n" +
                        $"1. Keep your iPhone UNLOCKED during the entire backup\n" +
                        $"2. Disable Auto-Lock temporarily:\n" +
                        $"   - Settings → Display & Brightness → Auto-Lock → Never\n" +
                        $"3. Keep the iPhone screen on (you can use it, just don't lock it)\n" +
                        $"4. Try the backup again", ex);
                }

                // Every other failure is wrapped with the original as InnerException. The
                // per-device folder created above stays in place after any failure or cancel.
                throw new Exception($"Backup failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Checks if Apple Mobile Device Support is installed
        /// </summary>
        public static bool IsDriverInstalled()
        {
            // Two stages: a running service, or a stopped one that this check manages to start,
            // counts as installed. Otherwise a device listing that returns without throwing counts
            // too, even with zero devices. Only an exception from that listing returns false.
            Console.WriteLine($"  🔧 IsDriverInstalled: Starting check...");

            // First try service check
            Console.WriteLine($"  🔍 IsDriverInstalled: Checking for Apple Mobile Device Service...");
            // This call may start a stopped Windows service as a side effect.
            bool serviceExists = IsAppleMobileDeviceServiceRunning();
            if (serviceExists)
            {
                Console.WriteLine($"  ✅ IsDriverInstalled: Apple Mobile Device Service is running");
                return true;
            }

            Console.WriteLine($"  ⚠️ IsDriverInstalled: Service not found (might be Microsoft Store version)");
            Console.WriteLine($"  🔍 IsDriverInstalled: Will try direct device detection instead...");

            // Service doesn't exist, but might be Microsoft Store version which doesn't register a visible service
            // Try to actually use the library to detect devices as a test
            try
            {
                Console.WriteLine($"  📦 IsDriverInstalled: Attempting to list devices...");
                // Zero devices still counts as installed: the test is whether listing works, not
                // whether a phone is attached.
                var devices = Usbmux.GetDeviceList();
                Console.WriteLine($"  📡 IsDriverInstalled: Got {devices.Count} device(s)");
                // If we got here without exception, the library works
                Console.WriteLine($"  ✅ IsDriverInstalled: Drivers are installed");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  💥 IsDriverInstalled: Exception caught!");
                Console.WriteLine($"     Type: {ex.GetType().Name}");
                Console.WriteLine($"     Message: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the matched service is Running, or was Stopped and reached
        /// Running within 10 seconds of Start. Any other status, no match, or an error returns
        /// false.
        /// </summary>
        private static bool IsAppleMobileDeviceServiceRunning()
        {
            try
            {
                // Any error here reaches the outer catch and returns false, which sends
                // IsDriverInstalled on to its device-listing fallback.
                var services = System.ServiceProcess.ServiceController.GetServices();

                Console.WriteLine($"     Searching for Apple services...");

                // List all Apple-related services found
                var appleServices = services.Where(s =>
                    s.ServiceName.Contains("Apple", StringComparison.OrdinalIgnoreCase) ||
                    s.DisplayName.Contains("Apple", StringComparison.OrdinalIgnoreCase)).ToList();

                // This broad match on Apple in either name is only logged; the decision uses the
                // narrower match below.
                if (appleServices.Any())
                {
                    Console.WriteLine($"     Found {appleServices.Count} Apple-related service(s):");
                    foreach (var svc in appleServices)
                    {
                        Console.WriteLine($"       - {svc.ServiceName}: {svc.DisplayName} ({svc.Status})");
                    }
                }
                else
                {
                    Console.WriteLine($"     No Apple services found");
                }

                // Now check specifically for the one we want
                var appleService = services.FirstOrDefault(s =>
                    s.ServiceName.Contains("Apple", StringComparison.OrdinalIgnoreCase) &&
                    (s.ServiceName.Contains("Mobile", StringComparison.OrdinalIgnoreCase) ||
                     s.DisplayName.Contains("Mobile", StringComparison.OrdinalIgnoreCase)));

                // The match needs Apple in the service name and Mobile in the service or display
                // name; if several services match, FirstOrDefault takes the first in enumeration
                // order.
                if (appleService != null)
                {
                    Console.WriteLine($"     ✓ Target service: {appleService.DisplayName} ({appleService.Status})");

                    if (appleService.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else if (appleService.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        // Service exists but is stopped - try to start it
                        Console.WriteLine($"     ⚠️ Service is stopped. Attempting to start...");
                        try
                        {
                            // Starting a service normally needs administrator rights; without them
                            // Start throws and the catch returns false. WaitForStatus throws a
                            // timeout exception after 10 seconds, which is handled the same way.
                            appleService.Start();
                            appleService.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,
                                TimeSpan.FromSeconds(10));
                            Console.WriteLine($"     ✓ Service started successfully");
                            return true;
                        }
                        catch (Exception startEx)
                        {
                            Console.WriteLine($"     ❌ Could not start service: {startEx.Message}");
                            return false;
                        }
                    }
                    else
                    {
                        // Transitional states such as StartPending or Paused return false at once,
                        // without waiting.
                        Console.WriteLine($"     ⚠️ Service status: {appleService.Status}");
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine($"     ❌ Apple Mobile Device Service not found");
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"     💥 Error checking service: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the default iPhone backup directory path
        /// Uses Roaming AppData (iTunes default: C:\Users\username\AppData\Roaming\Apple Computer\MobileSync\Backup)
        /// </summary>
        public static string GetBackupDirectory()
        {
            // Rebuilt on every call from the current user's roaming ApplicationData folder;
            // CreateBackupAsync adds the UDID below it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Apple Computer",
                "MobileSync",
                "Backup");
        }
    }
}
