/*
 * Finds device backup folders on disk and turns each one into a BackupInfo record for display.
 * ScanBackups checks two candidate roots in order, settles on the first that holds any subfolder,
 * and then examines every subfolder of that root alone. A folder counts only if it has an
 * Info.plist, whose keys fill the record. Manifest.plist supplies the encryption flag and
 * GetDirectorySize supplies the byte total. BackupInfo derives its display strings from those
 * stored values each time they are read, so the relative wording changes as the clock moves on.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PListNet;
using PListNet.Nodes;

namespace EvveVex.Services
{
    public static class BackupScanner
    {
        /// <summary>
        /// Returns the backups sorted newest first, or an empty list when neither root exists or
        /// both are empty. Progress and errors go only to the console, and a failure inside one
        /// backup folder is caught rather than thrown to the caller.
        /// </summary>
        public static List<BackupInfo> ScanBackups()
        {
            var backups = new List<BackupInfo>();

            // Possible backup locations
            var possiblePaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                           "Apple", "MobileSync", "Backup"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "Apple Computer", "MobileSync", "Backup")
            };

            // Stays null unless a root both exists and has at least one subfolder; a root that
            // exists but is empty is passed over in favour of the next one.
            string? backupPath = null;
            foreach (var path in possiblePaths)
            {
                Console.WriteLine($"📂 Checking backup location: {path}");
                if (Directory.Exists(path))
                {
                    var subFolders = Directory.GetDirectories(path);
                    if (subFolders.Length > 0)
                    {
                        backupPath = path;
                        Console.WriteLine($"✅ Found backup directory with {subFolders.Length} folder(s): {backupPath}");
                        // Stops at the first match, so when both roots hold backups only the first
                        // is scanned.
                        break;
                    }
                    else
                    {
                        Console.WriteLine($"   Directory exists but is empty");
                    }
                }
                else
                {
                    Console.WriteLine($"   Directory does not exist");
                }
            }

            if (backupPath == null)
            {
                Console.WriteLine("⚠️ No backup directory found in any of the expected locations");
                return backups;
            }

            Console.WriteLine($"📂 Scanning for backups in: {backupPath}");

            var backupFolders = Directory.GetDirectories(backupPath);
            Console.WriteLine($"🔍 Found {backupFolders.Length} potential backup folder(s)");

            // Each folder is handled inside its own try, so a folder with a malformed plist or an
            // unreadable file is logged and skipped while the remaining folders are still scanned.
            foreach (var backupFolder in backupFolders)
            {
                try
                {
                    var folderName = Path.GetFileName(backupFolder);
                    Console.WriteLine($"   📁 Examining folder: {folderName}");

                    // List contents of this backup folder
                    try
                    {
                        // The listing is diagnostic only and has its own catch, so a failure here
                        // is logged but does not stop the folder from being parsed. Only the first
                        // ten names are printed; for 25 files the closing line reads "... and 15
                        // more files".
                        var files = Directory.GetFiles(backupFolder, "*.*", SearchOption.TopDirectoryOnly);
                        Console.WriteLine($"      Files in backup folder ({files.Length} total):");
                        foreach (var file in files.Take(10))
                        {
                            var fileInfo = new FileInfo(file);
                            Console.WriteLine($"        - {Path.GetFileName(file)} ({fileInfo.Length} bytes)");
                        }
                        if (files.Length > 10)
                            Console.WriteLine($"        ... and {files.Length - 10} more files");
                    }
                    catch (Exception listEx)
                    {
                        Console.WriteLine($"      ⚠️ Error listing files: {listEx.Message}");
                    }

                    var infoPlistPath = Path.Combine(backupFolder, "Info.plist");

                    // A folder without Info.plist is not treated as a backup and never reaches the
                    // result list.
                    if (!File.Exists(infoPlistPath))
                    {
                        Console.WriteLine($"   ⏭️ Skipping {folderName} - no Info.plist found");
                        continue;
                    }

                    // The folder name itself is stored as DeviceUDID; the other fields keep their
                    // defaults until the plist supplies them.
                    var backupInfo = new BackupInfo
                    {
                        DeviceUDID = Path.GetFileName(backupFolder),
                        BackupPath = backupFolder
                    };

                    // Parse Info.plist
                    using (var stream = File.OpenRead(infoPlistPath))
                    {
                        var root = PList.Load(stream);

                        // Each key is read only when it is present with the expected node type, so
                        // a missing key or one of another type leaves the default, such as
                        // "Unknown Device" or a LastBackupDate of DateTime.MinValue. A root that
                        // is not a dictionary leaves every field at its default without failing.
                        if (root is DictionaryNode dict)
                        {
                            // Device Name
                            if (dict.ContainsKey("Device Name") && dict["Device Name"] is StringNode deviceName)
                            {
                                backupInfo.DeviceName = deviceName.Value;
                            }

                            // Last Backup Date
                            if (dict.ContainsKey("Last Backup Date") && dict["Last Backup Date"] is DateNode backupDate)
                            {
                                backupInfo.LastBackupDate = backupDate.Value;
                            }

                            // Product Name (e.g., "iPhone 14 Pro")
                            if (dict.ContainsKey("Product Name") && dict["Product Name"] is StringNode productName)
                            {
                                backupInfo.ProductName = productName.Value;
                            }

                            // iOS Version
                            if (dict.ContainsKey("Product Version") && dict["Product Version"] is StringNode iosVersion)
                            {
                                backupInfo.iOSVersion = iosVersion.Value;
                            }
                        }
                    }

                    // Check if encrypted (Manifest.plist exists and has IsEncrypted = true)
                    var manifestPath = Path.Combine(backupFolder, "Manifest.plist");
                    // Without Manifest.plist, or without a boolean IsEncrypted key in it, the
                    // backup is reported as not encrypted.
                    if (File.Exists(manifestPath))
                    {
                        using (var stream = File.OpenRead(manifestPath))
                        {
                            var root = PList.Load(stream);
                            if (root is DictionaryNode dict)
                            {
                                if (dict.ContainsKey("IsEncrypted") && dict["IsEncrypted"] is BooleanNode isEnc)
                                {
                                    backupInfo.IsEncrypted = isEnc.Value;
                                }
                            }
                        }
                    }

                    // Calculate folder size
                    backupInfo.SizeBytes = GetDirectorySize(backupFolder);

                    // A backup with no readable date prints here as 0001-01-01.
                    Console.WriteLine($"   ✅ Found backup: {backupInfo.DeviceName} ({backupInfo.LastBackupDate:yyyy-MM-dd})");
                    backups.Add(backupInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"   ⚠️ Error parsing backup folder {Path.GetFileName(backupFolder)}: {ex.Message}");
                }
            }

            // Backups without a date keep DateTime.MinValue and therefore sort to the end.
            return backups.OrderByDescending(b => b.LastBackupDate).ToList();
        }

        /// <summary>
        /// Only builds the path under the temp folder; the directory is not created or checked
        /// here.
        /// </summary>
        public static string GetExtractedDatabasesLocation()
        {
            // Return where we'll extract SMS and AddressBook databases
            var tempPath = Path.Combine(Path.GetTempPath(), "EvveVex_Backup");
            return tempPath;
        }

        /// <summary>
        /// Sums the lengths of all files in every subdirectory. Any exception while enumerating,
        /// such as a denied subfolder, discards the partial total and returns 0, which DisplaySize
        /// reports as "Unknown size".
        /// </summary>
        private static long GetDirectorySize(string path)
        {
            try
            {
                var dirInfo = new DirectoryInfo(path);
                return dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            }
            catch
            {
                return 0;
            }
        }
    }

    public class BackupInfo
    {
        /// <summary>
        /// Keeps this placeholder when Info.plist has no string Device Name.
        /// </summary>
        public string DeviceName { get; set; } = "Unknown Device";
        public string DeviceUDID { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string iOSVersion { get; set; } = string.Empty;
        /// <summary>
        /// Left at DateTime.MinValue when no date was read; DisplayDate and IsRecent check for that
        /// value explicitly.
        /// </summary>
        public DateTime LastBackupDate { get; set; }
        public string BackupPath { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Uses binary units. 1,610,612,736 bytes gives 1.5 GB, while 500,000,000 bytes is under
        /// one GB and gives 476.8 MB, shown as 477 MB after rounding to no decimals.
        /// </summary>
        public string DisplaySize
        {
            get
            {
                if (SizeBytes == 0)
                    return "Unknown size";

                // Format as GB and MB
                var gb = SizeBytes / 1_073_741_824.0;
                if (gb >= 1.0)
                    return $"{gb:F1} GB";  // "1.2 GB"

                var mb = SizeBytes / 1_048_576.0;
                return $"{mb:F0} MB";  // "345 MB"
            }
        }

        /// <summary>
        /// The first threshold that the elapsed time falls under picks the wording, and each count
        /// is truncated. 3.5 hours shows "3 hours ago", 20 days is 2 whole weeks, and 45 days is 1
        /// month by the 30-day month. A year or more falls back to the calendar date.
        /// </summary>
        public string DisplayDate
        {
            get
            {
                if (LastBackupDate == DateTime.MinValue)
                    return "Unknown date";

                var timeDiff = DateTime.Now - LastBackupDate;

                if (timeDiff.TotalDays < 1)
                {
                    if (timeDiff.TotalHours < 1)
                        return $"{(int)timeDiff.TotalMinutes} minutes ago";
                    return $"{(int)timeDiff.TotalHours} hours ago";
                }

                if (timeDiff.TotalDays < 7)
                    return $"{(int)timeDiff.TotalDays} days ago";

                if (timeDiff.TotalDays < 30)
                {
                    var weeks = (int)(timeDiff.TotalDays / 7);
                    return $"{weeks} week{(weeks > 1 ? "s" : "")} ago";
                }

                if (timeDiff.TotalDays < 365)
                {
                    var months = (int)(timeDiff.TotalDays / 30);
                    return $"{months} month{(months > 1 ? "s" : "")} ago";
                }

                return LastBackupDate.ToString("MMM d, yyyy");
            }
        }

        /// <summary>
        /// ProductName decides the form: with both values the version follows the product inside
        /// the parentheses, while a version without a product is not shown at all.
        /// </summary>
        public string FullDisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(ProductName) && !string.IsNullOrEmpty(iOSVersion))
                    return $"{DeviceName} ({ProductName}, iOS {iOSVersion})";
                else if (!string.IsNullOrEmpty(ProductName))
                    return $"{DeviceName} ({ProductName})";
                else
                    return DeviceName;
            }
        }

        /// <summary>
        /// True only for a backup dated within the last ten minutes of the local clock.
        /// </summary>
        public bool IsRecent
        {
            get
            {
                if (LastBackupDate == DateTime.MinValue)
                    return false;
                var timeSinceBackup = DateTime.Now - LastBackupDate;
                return timeSinceBackup.TotalMinutes <= 10;
            }
        }

        /// <summary>
        /// A recent backup gets the relative wording from DisplayDate; any other shows the stored
        /// date and time in 12-hour form.
        /// </summary>
        public string DisplayStatus
        {
            get
            {
                if (IsRecent)
                    return "✅ Just completed - " + DisplayDate;
                return $"{LastBackupDate:MMM d, yyyy h:mm tt}";
            }
        }
    }
}
