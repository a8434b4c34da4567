/*
 * Drives BackupDecryptor, ContactManager and DatabaseManager over backup folders built by
 * Fixtures.Backup, and drives BackupScanner and iPhoneBackupService with the home folder and a
 * device variable pointed at temporary folders. Extract must call Initialize before any
 * ExtractFile, and must write sms.db before ExtractAttachments reads it to find the attachment
 * rows. The device tests change process-wide environment variables, so they sit in the Environment
 * collection. Each device variable they set is removed in a finally block, so later tests see no
 * connected device.
 */
using EvveVex.Services;

namespace EvveVex.Tests;

/// <summary>
/// Jobs 3 and 4: load a device backup, plain or encrypted, as MainWindow.ExtractBackup does.
/// </summary>
public class BackupTests
{
    /// <summary>
    /// Relative paths under the device home: the sms.db rows store them after "~/", and the tests
    /// expect the extracted files at the same relative path under the output folder.
    /// </summary>
    private const string Picture = "Library/SMS/Attachments/ab/00/AAAA/IMG_0001.png";
    private const string Movie = "Library/SMS/Attachments/cd/01/BBBB/clip.mov";

    /// <summary>
    /// A backup whose sms.db holds one chat with a picture, a movie and an attachment path that
    /// leads out of the output folder; the address book names the sender.
    /// </summary>
    private static (string Backup, byte[] SmsDb) Backup(string? password = null)
    {
        var source = Fixtures.NewFolder();
        var db = Fixtures.SmsDb(source);
        Fixtures.Handle(db, 1, "+15551234567");
        Fixtures.Chat(db, 1, 1);
        // The date is seconds after the Mac epoch; Fixtures.Message stores it in nanoseconds.
        Fixtures.Message(db, 1, 1, "Look at this", 700_000_000, handleId: 1);
        Fixtures.Attachment(db, 1, 1, "~/" + Picture, "image/png");
        Fixtures.Attachment(db, 1, 2, "~/" + Movie, "video/quicktime");
        // This row names a path one level above the home, and the backup holds a matching
        // "../escaped.png" file, so extraction has something it must not write outside the output
        // folder.
        Fixtures.Attachment(db, 1, 3, "~/../escaped.png", "image/png");
        // The stored number has dashes and lacks the leading +1 of the handle, so the sender gets
        // a name only if the lookup matches numbers across formats.
        var addressBook = Fixtures.AddressBook(source, ("Jane", "Doe", 3, "555-123-4567"));
        // sms.db is read into bytes only after every row is written; Fixtures opens connections
        // without pooling, so the file is closed and complete here.
        var files = new Dictionary<string, byte[]>
        {
            ["Library/SMS/sms.db"] = File.ReadAllBytes(db),
            ["Library/AddressBook/AddressBook.sqlitedb"] = File.ReadAllBytes(addressBook),
            [Picture] = Fixtures.Png,
            [Movie] = new byte[] { 1, 2, 3 },
            ["../escaped.png"] = Fixtures.Png,
        };
        // Returning the plain sms.db bytes lets the encrypted test compare the decrypted file byte
        // for byte.
        return (Fixtures.Backup(Fixtures.NewFolder(), "00008030-0001", DateTime.UtcNow, files, password), files["Library/SMS/sms.db"]);
    }

    /// <summary>
    /// The steps of MainWindow.ExtractBackup and its LoadDatabase; returns the output folder.
    /// </summary>
    private static string Extract(string backup, string password)
    {
        var output = Path.Combine(Fixtures.NewFolder(), "EvveVex_Backup");
        // Plain backups are opened with an empty password; encrypted ones need the password given
        // to Backup.
        using var decryptor = new BackupDecryptor(backup, password);
        decryptor.Initialize();
        decryptor.ExtractFile("Library/SMS/sms.db", Path.Combine(output, "sms.db"));
        decryptor.ExtractFile("Library/AddressBook/AddressBook.sqlitedb", Path.Combine(output, "AddressBook.sqlitedb"));
        // Reads the attachment rows from the sms.db just written and places each extracted file
        // under output at its path after "~/".
        decryptor.ExtractAttachments(Path.Combine(output, "sms.db"), output);
        return output;
    }

    [Fact]
    public void PlainBackupIsExtractedAndLoadedWithItsPictures()
    {
        var (backup, _) = Backup();
        var output = Extract(backup, "");

        Assert.True(File.Exists(Path.Combine(output, Picture)));
        // The movie is in the backup, but only the picture is expected to be written.
        Assert.False(File.Exists(Path.Combine(output, Movie)));
        var contacts = new ContactManager();
        contacts.LoadContacts(Path.Combine(output, "AddressBook.sqlitedb"));
        var manager = new DatabaseManager();
        // One conversation for chat 1; the loaded contacts turn the sender's number into the
        // contact's full name.
        var conversation = Assert.Single(manager.LoadDatabase(Path.Combine(output, "sms.db"), output, contacts));
        Assert.Equal("Jane Doe", conversation.DisplayName);
        var attachments = Assert.Single(manager.GetMessagesForConversation(1)).Attachments;
        // attachments[0] is the picture, the first row inserted, and its path now points into the
        // output folder instead of "~/".
        Assert.Equal(Path.Combine(output, Picture), attachments[0].FilePath);
        Assert.True(attachments[0].IsImage);
    }

    [Fact]
    public void EncryptedBackupIsDecryptedWithItsPassword()
    {
        var (backup, smsDb) = Backup("secret");
        var output = Extract(backup, "secret");

        // Matching the bytes put into the backup shows the manifest, keybag and file keys were
        // unwrapped and the padding removed.
        Assert.Equal(smsDb, File.ReadAllBytes(Path.Combine(output, "sms.db")));
        Assert.Equal(Fixtures.Png, File.ReadAllBytes(Path.Combine(output, Picture)));
    }

    [Fact]
    public void AttachmentPathsThatLeaveTheOutputFolderAreRefused()
    {
        var (backup, _) = Backup();
        var output = Extract(backup, "");

        // The place the escaping row would resolve to, one level above the output folder.
        Assert.False(File.Exists(Path.Combine(output, "..", "escaped.png")));
    }

    [Theory]
    [InlineData("wrong", "Wrong password?")]
    [InlineData("", "Please provide the backup password")]
    public void EncryptedBackupNeedsTheRightPassword(string password, string error)
    {
        var (backup, _) = Backup("secret");

        using var decryptor = new BackupDecryptor(backup, password);
        // Both a wrong and an empty password fail inside Initialize, before any file is extracted.
        Assert.Contains(error, Assert.Throws<BackupDecryptor.BackupException>(decryptor.Initialize).Message);
    }

    [Theory]
    [InlineData(4, "Failed to unwrap")]
    [InlineData(5, "no key for protection class 5")]
    public void AFileWhoseKeyCannotBeUnwrappedIsNotWrittenOut(int fileClass, string error)
    {
        // Class 4 is in the keybag but holds an unrelated key, so the file key, wrapped with class
        // 3's key, cannot be unwrapped; class 5 has no entry at all. Initialize still succeeds
        // because the manifest key names class 3.
        var backup = Fixtures.Backup(Fixtures.NewFolder(), "00008030-0001", DateTime.UtcNow, new() { ["Library/SMS/sms.db"] = new byte[] { 1, 2, 3 } }, "secret", fileClass);
        var output = Path.Combine(Fixtures.NewFolder(), "sms.db");

        using var decryptor = new BackupDecryptor(backup, "secret");
        decryptor.Initialize();
        Assert.Contains(error, Assert.Throws<BackupDecryptor.BackupException>(() => decryptor.ExtractFile("Library/SMS/sms.db", output)).Message);
        // A failed unwrap must leave no partial output file behind.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void FolderWithoutManifestIsNoBackup()
    {
        // An empty folder has no Manifest.plist, so Initialize throws.
        using var decryptor = new BackupDecryptor(Fixtures.NewFolder(), "");
        Assert.Contains("Manifest.plist not found", Assert.Throws<BackupDecryptor.BackupException>(decryptor.Initialize).Message);
    }
}

/// <summary>
/// Jobs 3 and 5 through the home folder and the simulated device: finding backups, and backing up
/// an iPhone.
/// </summary>
[Collection("Environment")]
public class DeviceBackupTests
{
    /// <summary>
    /// Shared by the tests; Fixtures.Backup only reads it.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Files = new() { ["Library/SMS/sms.db"] = new byte[] { 1, 2, 3 } };

    [Fact]
    public void ScanFindsBackupsNewestFirstAndSkipsFoldersWithoutInfo()
    {
        using var home = new TemporaryHome();
        // The scanner looks in this folder under ApplicationData, which TemporaryHome has moved
        // into the temporary home.
        var root = Path.Combine(home.ApplicationData, "Apple Computer", "MobileSync", "Backup");
        // The older backup is encrypted and the newer one plain, so the IsEncrypted order also
        // confirms the newest-first sort.
        Fixtures.Backup(root, "OLDER", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), Files, "secret");
        Fixtures.Backup(root, "NEWER", new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), Files);
        // Has no Info.plist, so the scanner must skip it.
        Directory.CreateDirectory(Path.Combine(root, "NOT-A-BACKUP"));

        var backups = BackupScanner.ScanBackups();

        Assert.Equal(new[] { "NEWER", "OLDER" }, backups.Select(b => b.DeviceUDID));
        Assert.Equal(new[] { false, true }, backups.Select(b => b.IsEncrypted));
        // Built from the Device Name, Product Name and Product Version keys that Fixtures writes
        // into Info.plist.
        Assert.Equal("iPhone NEWER (iPhone 14, iOS 17.2)", backups[0].FullDisplayName);
        Assert.Equal(Path.Combine(root, "NEWER"), backups[0].BackupPath);
        Assert.True(backups[0].SizeBytes > 0);
    }

    [Fact]
    public async Task ConnectedIPhoneIsBackedUpIntoTheBackupFolder()
    {
        using var home = new TemporaryHome();
        var device = Fixtures.Backup(Fixtures.NewFolder(), "00008030-0002", DateTime.UtcNow, Files);
        // The variable names a backup folder that iPhoneBackupService then reports as the one
        // connected device, with the details from its Info.plist.
        Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE", device);
        try
        {
            var found = Assert.Single(iPhoneBackupService.DetectDevices());
            // The model comes from Product Type and the version from Product Version.
            Assert.Equal(("00008030-0002", "iPhone 00008030-0002", "iPhone14,7", "17.2"), (found.UDID, found.DeviceName, found.DeviceModel, found.iOSVersion));
            Assert.False(await iPhoneBackupService.IsBackupEncryptionEnabled(found.UDID));

            var progress = new Reports();
            // No encryption, so the password is empty; the new backup goes into GetBackupDirectory
            // under the UDID.
            var path = await iPhoneBackupService.CreateBackupAsync(found.UDID, false, "", progress, CancellationToken.None);

            Assert.Equal(Path.Combine(iPhoneBackupService.GetBackupDirectory(), found.UDID), path);
            Assert.Equal(File.ReadAllBytes(Path.Combine(device, "Manifest.db")), File.ReadAllBytes(Path.Combine(path, "Manifest.db")));
            Assert.Equal(100, progress.Items.Last().PercentComplete);
            Assert.Contains(progress.Items, p => p.CurrentFile == "Manifest.plist");
            // ScanBackups finding it shows GetBackupDirectory is the scanner's folder under the
            // temporary home.
            Assert.Equal("00008030-0002", Assert.Single(BackupScanner.ScanBackups()).DeviceUDID);
        }
        finally
        {
            // Removing the variable keeps later tests from seeing a device.
            Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE", null);
        }
    }

    [Fact]
    public async Task DeviceEncryptionAndItsPasswordAreTold()
    {
        var device = Fixtures.Backup(Fixtures.NewFolder(), "00008030-0003", DateTime.UtcNow, Files);
        Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE", device);
        // With this variable set, the device reports encryption on and accepts only this password.
        Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE_PASSWORD", "secret");
        try
        {
            Assert.True(await iPhoneBackupService.IsBackupEncryptionEnabled("00008030-0003"));
            Assert.True(await iPhoneBackupService.ValidateBackupPassword("00008030-0003", "secret"));
            Assert.False(await iPhoneBackupService.ValidateBackupPassword("00008030-0003", "wrong"));
            // Asking for an encrypted backup with an empty password is refused with
            // ArgumentException before any backup starts.
            await Assert.ThrowsAsync<ArgumentException>(() =>
                iPhoneBackupService.CreateBackupAsync("00008030-0003", true, "", new Reports(), CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE", null);
            Environment.SetEnvironmentVariable("EVVEVEX_STANDIN_DEVICE_PASSWORD", null);
        }
        // Once both variables are removed, no device is detected.
        Assert.Empty(iPhoneBackupService.DetectDevices());
    }

    /// <summary>
    /// Keeps every report in order, on the reporting thread.
    /// </summary>
    private sealed class Reports : IProgress<BackupProgress>
    {
        /// <summary>
        /// Reports may come from whatever thread CreateBackupAsync runs on; the lock keeps
        /// concurrent Adds from corrupting the list.
        /// </summary>
        public List<BackupProgress> Items { get; } = new();
        /// <summary>
        /// Adds at once, unlike Progress&lt;T&gt;, which posts its handler to a captured context or
        /// the thread pool; this way every report is already kept when the test reads Last().
        /// </summary>
        public void Report(BackupProgress value)
        {
            lock (Items)
            {
                Items.Add(value);
            }
        }
    }
}
