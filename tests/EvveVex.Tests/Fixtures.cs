/*
 * Creates SQLite databases and property lists in new temporary folders, through
 * Microsoft.Data.Sqlite and Claunia.PropertyList. SmsDb, Chat, Handle, Message and Attachment fill
 * a Messages database row by row, and AddressBook writes a contacts database. Backup lays out a
 * backup folder and, given a password, encrypts it with PBKDF2-derived keys, AES key wrap and
 * AES-CBC. TemporaryHome and the Environment collection move the home folder for tests that read
 * paths from it, and keep those tests from running alongside others.
 */
using System.Security.Cryptography;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;

namespace EvveVex.Tests;

/// <summary>
/// Builds the files the app reads, in temporary folders, with the tables and keys its code reads.
/// </summary>
public static class Fixtures
{
    /// <summary>
    /// Dates in the Messages tables count from this instant.
    /// </summary>
    public static readonly DateTime MacEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A 1x1 PNG picture.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp path; nothing deletes it.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("evvevex-test-").FullName;

    public static void Execute(string databasePath, string sql, params object?[] values)
    {
        // Pooling is off, so the file is released when the connection is disposed and callers can
        // read its bytes at once; SQLite creates the file if it is missing.
        using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        for (int i = 0; i < values.Length; i++)
        {
            // Values bind to @p0, @p1 and so on, in order; null is sent as DBNull.Value, the value
            // that stands for SQL NULL.
            command.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
        }
        // Microsoft.Data.Sqlite runs every statement in the text, so SmsDb creates all its tables
        // in one call.
        command.ExecuteNonQuery();
    }

    public static long Count(string databasePath, string table)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();
        // A table name cannot be bound as a parameter, so it is written into the SQL text.
        using var command = new SqliteCommand($"SELECT COUNT(*) FROM {table}", connection);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// An empty Messages database with the tables and columns that DatabaseManager reads.
    /// </summary>
    public static string SmsDb(string folder)
    {
        var path = Path.Combine(folder, "sms.db");
        Execute(path, @"
            CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, chat_identifier TEXT, style INTEGER, display_name TEXT);
            CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT);
            CREATE TABLE message (ROWID INTEGER PRIMARY KEY, text TEXT, date INTEGER, is_from_me INTEGER,
                handle_id INTEGER, associated_message_guid TEXT, associated_message_type INTEGER);
            CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER);
            CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER);
            CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY, filename TEXT, mime_type TEXT);
            CREATE TABLE message_attachment_join (message_id INTEGER, attachment_id INTEGER);");
        return path;
    }

    public static void Chat(string db, long chatId, params long[] handleIds)
    {
        // chat_identifier is "chat" plus the id, and display_name stays NULL.
        Execute(db, "INSERT INTO chat VALUES (@p0, @p1, 45, NULL)", chatId, $"chat{chatId}");
        foreach (var handleId in handleIds)
        {
            Execute(db, "INSERT INTO chat_handle_join VALUES (@p0, @p1)", chatId, handleId);
        }
    }

    public static void Handle(string db, long handleId, string id) =>
        Execute(db, "INSERT INTO handle VALUES (@p0, @p1)", handleId, id);

    /// <summary>
    /// A message dated seconds after 2001-01-01, stored in nanoseconds as newer databases do.
    /// </summary>
    public static void Message(string db, long chatId, long messageId, string? text, long seconds, bool fromMe = false, long handleId = 0)
    {
        // Seconds are multiplied by 1_000_000_000, so 700_000_000 becomes 7e17 nanoseconds, still
        // within long; both associated_message columns stay NULL.
        Execute(db, "INSERT INTO message VALUES (@p0, @p1, @p2, @p3, @p4, NULL, NULL)", messageId, text, seconds * 1_000_000_000, fromMe ? 1 : 0, handleId);
        Execute(db, "INSERT INTO chat_message_join VALUES (@p0, @p1)", chatId, messageId);
    }

    public static void Attachment(string db, long messageId, long attachmentId, string filename, string? mimeType)
    {
        Execute(db, "INSERT INTO attachment VALUES (@p0, @p1, @p2)", attachmentId, filename, mimeType);
        Execute(db, "INSERT INTO message_attachment_join VALUES (@p0, @p1)", messageId, attachmentId);
    }

    /// <summary>
    /// An AddressBook.sqlitedb; each contact is (first, last, property, value), property 3 a phone
    /// number and 4 an e-mail address.
    /// </summary>
    public static string AddressBook(string folder, params (string First, string Last, int Property, string Value)[] contacts)
    {
        var path = Path.Combine(folder, "AddressBook.sqlitedb");
        Execute(path, @"
            CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY, first TEXT, last TEXT);
            CREATE TABLE ABMultiValue (record_id INTEGER, property INTEGER, value TEXT);");
        // ROWIDs count from 1 with one person per tuple, so a name given twice makes two people.
        long rowId = 0;
        foreach (var (first, last, property, value) in contacts)
        {
            rowId++;
            Execute(path, "INSERT INTO ABPerson VALUES (@p0, @p1, @p2)", rowId, first, last);
            Execute(path, "INSERT INTO ABMultiValue VALUES (@p0, @p1, @p2)", rowId, property, value);
        }
        return path;
    }

    public static void SavePlist(string path, NSDictionary root)
    {
        using var stream = File.Create(path);
        PropertyListParser.SaveAsXml(root, stream);
    }

    public static NSDictionary Dict(params (string Key, object Value)[] entries)
    {
        var dict = new NSDictionary();
        foreach (var (key, value) in entries)
        {
            // Values that are already NSObject go in unchanged; others are wrapped by
            // NSObject.Wrap.
            dict.Add(key, value is NSObject node ? node : NSObject.Wrap(value));
        }
        return dict;
    }

    /// <summary>
    /// A device backup folder: Info.plist, Manifest.plist, Manifest.db and each file under its
    /// hashed name. With a password, the backup is encrypted as devices encrypt it: a keybag whose
    /// class key is wrapped with the key derived from the password, Manifest.db encrypted with the
    /// ManifestKey, and each file with its own key kept in its NSKeyedArchiver metadata. The keybag
    /// holds classes 3 and 4; each file's key is wrapped with class 3's key, and its metadata
    /// names fileClass.
    /// </summary>
    public static string Backup(string parent, string udid, DateTime lastBackup, Dictionary<string, byte[]> files, string? password = null, int fileClass = 3)
    {
        // The folder name is the UDID, which the scanner reports as DeviceUDID.
        var folder = Path.Combine(parent, udid);
        Directory.CreateDirectory(folder);
        // These keys feed the device name, model, version and backup date that the scanner and
        // device tests assert.
        SavePlist(Path.Combine(folder, "Info.plist"), Dict(
            ("Device Name", $"iPhone {udid}"), ("Product Name", "iPhone 14"), ("Product Type", "iPhone14,7"),
            ("Product Version", "17.2"), ("Serial Number", "SERIAL" + udid), ("Last Backup Date", lastBackup)));

        byte[]? classKey = null;
        // IsEncrypted is true exactly when a password is given.
        var manifest = Dict(("IsEncrypted", password != null));
        if (password != null)
        {
            var dpsl = RandomNumberGenerator.GetBytes(20);
            var salt = RandomNumberGenerator.GetBytes(20);
            // Two rounds of PBKDF2 give the 32-byte key that unwraps class keys: SHA-256 with DPSL
            // for DPIC iterations, then SHA-1 with SALT for ITER iterations.
            var intermediate = Rfc2898DeriveBytes.Pbkdf2(password, dpsl, 10, HashAlgorithmName.SHA256, 32);
            var passwordKey = Rfc2898DeriveBytes.Pbkdf2(intermediate, salt, 5, HashAlgorithmName.SHA1, 32);
            classKey = RandomNumberGenerator.GetBytes(32);
            // Tag-length-value records, each CLAS followed by its WPKY. Class 3 wraps classKey,
            // which then wraps every file key and the manifest key. Class 4 wraps a random key
            // that is thrown away, so it unwraps but matches no file.
            var keyBag = Tlv("DPSL", dpsl).Concat(Tlv("DPIC", BigEndian(10))).Concat(Tlv("SALT", salt))
                .Concat(Tlv("ITER", BigEndian(5))).Concat(Tlv("CLAS", BigEndian(3))).Concat(Tlv("WPKY", WrapKey(passwordKey, classKey)))
                .Concat(Tlv("CLAS", BigEndian(4))).Concat(Tlv("WPKY", WrapKey(passwordKey, RandomNumberGenerator.GetBytes(32))));
            manifest.Add("BackupKeyBag", keyBag.ToArray());
        }

        // Manifest.db is built outside the backup folder, so only its final, possibly encrypted,
        // bytes are written into the backup.
        var manifestDb = Path.Combine(NewFolder(), "Manifest.db");
        Execute(manifestDb, "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)");
        foreach (var (relativePath, content) in files)
        {
            // fileID is the lower-case hex SHA-1 of the UTF-8 relative path; the file is stored in
            // a folder named by the first two characters of that ID.
            var fileId = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(relativePath))).ToLowerInvariant();
            var metadata = new NSDictionary { { "ProtectionClass", fileClass } };
            // $objects[0] is "$null" and $objects[1] is the metadata, which the root UID 1 under
            // $top points to.
            var objects = new NSArray(new NSString("$null"), metadata);
            var stored = content;
            if (classKey != null)
            {
                var fileKey = RandomNumberGenerator.GetBytes(32);
                stored = Encrypt(content, fileKey);
                // UID 2 points at $objects[2], added next: four bytes naming class 3 in
                // little-endian order, then the 40-byte wrapped file key.
                metadata.Add("EncryptionKey", new UID(2UL));
                objects.Add(new NSDictionary { { "NS.data", new byte[] { 3, 0, 0, 0 }.Concat(WrapKey(classKey, fileKey)).ToArray() } });
            }
            var archive = Dict(("$archiver", "NSKeyedArchiver"), ("$top", Dict(("root", new UID(1UL)))), ("$objects", objects));
            // domain is HomeDomain and flags is 1; the archive is stored as a binary plist.
            Execute(manifestDb, "INSERT INTO Files VALUES (@p0, 'HomeDomain', @p1, 1, @p2)", fileId, relativePath, BinaryPropertyListWriter.WriteToArray(archive));
            Directory.CreateDirectory(Path.Combine(folder, fileId[..2]));
            File.WriteAllBytes(Path.Combine(folder, fileId[..2], fileId), stored);
        }

        // Read after every insert; with pooling off, the file is closed and complete.
        var manifestBytes = File.ReadAllBytes(manifestDb);
        if (classKey != null)
        {
            var manifestKey = RandomNumberGenerator.GetBytes(32);
            manifestBytes = Encrypt(manifestBytes, manifestKey);
            // A 4-byte class number from BitConverter, little-endian on little-endian hosts,
            // followed by the wrapped manifest key.
            manifest.Add("ManifestKey", BitConverter.GetBytes(3).Concat(WrapKey(classKey, manifestKey)).ToArray());
        }
        File.WriteAllBytes(Path.Combine(folder, "Manifest.db"), manifestBytes);
        SavePlist(Path.Combine(folder, "Manifest.plist"), manifest);
        return folder;
    }

    /// <summary>
    /// Four ASCII tag bytes, a 4-byte big-endian length, then the value.
    /// </summary>
    private static IEnumerable<byte> Tlv(string tag, byte[] value) =>
        System.Text.Encoding.ASCII.GetBytes(tag).Concat(BigEndian(value.Length)).Concat(value);

    /// <summary>
    /// Reverses the 8 little-endian bytes of the long and keeps the last size of them:
    /// BigEndian(10) gives 00 00 00 0A, and size 8 keeps all eight. This holds on a little-endian
    /// host.
    /// </summary>
    private static byte[] BigEndian(long value, int size = 4) => BitConverter.GetBytes(value).Reverse().Skip(8 - size).ToArray();

    private static byte[] Encrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // CBC with an all-zero 16-byte IV and PKCS7 padding.
        return aes.EncryptCbc(data, new byte[16], PaddingMode.PKCS7);
    }

    /// <summary>
    /// RFC 3394 AES key wrap.
    /// </summary>
    private static byte[] WrapKey(byte[] kek, byte[] key)
    {
        // A 32-byte key gives n = 4 blocks of 8 bytes; the result is 8 bytes longer, 40 in all.
        int n = key.Length / 8;
        // The default initial value, which an unwrap checks to detect a wrong key.
        var a = Enumerable.Repeat((byte)0xA6, 8).ToArray();
        var r = key.Chunk(8).ToArray();
        using var aes = Aes.Create();
        aes.Key = kek;
        for (int j = 0; j < 6; j++)
        {
            for (int i = 0; i < n; i++)
            {
                var block = aes.EncryptEcb(a.Concat(r[i]).ToArray(), PaddingMode.None);
                // The step counter t = n*j + i + 1 runs from 1 to 6n (24 for a 32-byte key),
                // written big-endian and XORed into A.
                var t = BigEndian(n * j + i + 1, 8);
                a = block.Take(8).Select((b, k) => (byte)(b ^ t[k])).ToArray();
                r[i] = block.Skip(8).ToArray();
            }
        }
        // The output is A followed by the updated blocks.
        return a.Concat(r.SelectMany(block => block)).ToArray();
    }
}

/// <summary>
/// Points the home folder (and so ApplicationData and UserProfile) at a temporary folder, and
/// puts it back on Dispose. Tests that use it share the Environment collection.
/// </summary>
public sealed class TemporaryHome : IDisposable
{
    /// <summary>
    /// Read when the object is built, before the constructor body changes them.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public TemporaryHome()
    {
        Folder = Fixtures.NewFolder();
        // GetFolderPath gives an empty path for a folder that does not exist.
        Directory.CreateDirectory(Path.Combine(Folder, ".config"));
        Environment.SetEnvironmentVariable("HOME", Folder);
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME when it is set, and from
        // HOME/.config otherwise, so clearing it makes ApplicationData follow the new HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public string Folder { get; }
    public string ApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public void Dispose()
    {
        // Restores both variables, and a null saved value removes the variable; the temporary
        // folder is left in place.
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
    }
}

/// <summary>
/// Tests in this collection run one at a time and not alongside other collections, because
/// environment variables are shared by the whole process.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}
