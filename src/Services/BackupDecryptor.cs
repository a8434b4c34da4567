using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using PListNet;
using PListNet.Nodes;

namespace EvveVex.Services
{
    /// <summary>
    /// Extracts files from iPhone backups
    /// Supports encrypted backups by decrypting with the backup password
    /// </summary>
    public class BackupDecryptor : IDisposable
    {
        private readonly string _backupPath;
        private readonly string _password;
        private SqliteConnection? _manifestConnection;
        private byte[]? _encryptionKey;
        private Dictionary<int, byte[]> _protectionClassKeys = new Dictionary<int, byte[]>();
        private string? _tempDecryptedManifestPath;

        public BackupDecryptor(string backupPath, string password)
        {
            _backupPath = backupPath;
            _password = password;
        }

        public void Dispose()
        {
            // The connection must be closed, and its pool cleared, before the temporary database
            // is deleted, or the delete can fail while SQLite still holds the file.
            _manifestConnection?.Close();
            if (_manifestConnection != null) SqliteConnection.ClearPool(_manifestConnection);
            _manifestConnection?.Dispose();

            // Clean up temporary decrypted manifest file
            if (!string.IsNullOrEmpty(_tempDecryptedManifestPath) && File.Exists(_tempDecryptedManifestPath))
            {
                // Deletion failures are ignored, so Dispose never throws over a leftover temporary
                // file.
                try
                {
                    File.Delete(_tempDecryptedManifestPath);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

        /// <summary>
        /// Find iPhone backups on the system
        /// Checks multiple locations:
        /// - Old iTunes: %APPDATA%\Apple Computer\MobileSync\Backup\
        /// - New Apple Devices: %USERPROFILE%\Apple\MobileSync\Backup\
        /// 
        /// NOTE: If you manually move backups to Downloads, make sure each backup
        /// is in its own subfolder with Manifest.plist, Manifest.db, and XX folders!
        /// </summary>
        public static List<BackupInfo> FindBackups()
        {
            var backups = new List<BackupInfo>();

            // Old iTunes location
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var oldBackupPath = Path.Combine(appDataPath, "Apple Computer", "MobileSync", "Backup");
            Console.WriteLine($"🔍 Looking for backups at (old iTunes location): {oldBackupPath}");
            backups.AddRange(FindBackupsInDirectory(oldBackupPath));
            
            // New Apple Devices location (Windows 11)
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var newBackupPath = Path.Combine(userProfile, "Apple", "MobileSync", "Backup");
            Console.WriteLine($"🔍 Looking for backups at (new Apple Devices location): {newBackupPath}");
            backups.AddRange(FindBackupsInDirectory(newBackupPath));
            
            // Also check Downloads folder (user might have manually moved backup there)
            var downloadsPath = Path.Combine(userProfile, "Downloads");
            Console.WriteLine($"🔍 Also checking Downloads folder for backup copies...");
            backups.AddRange(FindBackupsInDirectory(downloadsPath));
            
            // Remove duplicate paths, newest first
            return backups
                .GroupBy(b => b.Path)
                .Select(g => g.First())
                .OrderByDescending(b => b.LastBackupDate)
                .ToList();
        }

        /// <summary>
        /// Helper method to find backups in a specific directory
        /// </summary>
        private static List<BackupInfo> FindBackupsInDirectory(string baseDir)
        {
            var backups = new List<BackupInfo>();
            
            if (!Directory.Exists(baseDir))
            {
                Console.WriteLine("   ❌ Directory does not exist");
                return backups;
            }
            
            Console.WriteLine("   ✅ Directory exists");
            
            try
            {
                Console.WriteLine("   📂 Listing contents...");
                var dirs = Directory.GetDirectories(baseDir);
                Console.WriteLine($"   📋 Found {dirs.Length} items");
                
                foreach (var dir in dirs)
                {
                    Console.WriteLine($"   🔍 Checking: {Path.GetFileName(dir)}");
                    var manifestPlistPath = Path.Combine(dir, "Manifest.plist");
                    
                    // Only folders that contain Manifest.plist are listed. Other subfolders,
                    // common in Downloads, are skipped.
                    if (!File.Exists(manifestPlistPath))
                    {
                        Console.WriteLine($"   ⚠️ No Manifest.plist found, skipping");
                        continue;
                    }
                    
                    Console.WriteLine($"   ✅ Manifest.plist found");
                    
                    string deviceName = "Unknown Device";
                    bool isEncrypted = false;
                    
                    try
                    {
                        // Use PListNet for proper parsing
                        PNode root;
                        using (var fs = File.OpenRead(manifestPlistPath))
                        {
                            root = PList.Load(fs);
                        }
                        
                        var dict = root as DictionaryNode;
                        
                        // A plist that fails to parse or lacks these keys still produces an entry
                        // with the defaults "Unknown Device" and not encrypted.
                        if (dict != null)
                        {
                            if (dict.ContainsKey("Device Name"))
                            {
                                var node = dict["Device Name"];
                                if (node is StringNode deviceNameNode)
                                {
                                    deviceName = deviceNameNode.Value;
                                }
                            }
                            
                            if (dict.ContainsKey("IsEncrypted"))
                            {
                                var node = dict["IsEncrypted"];
                                if (node is BooleanNode isEncryptedNode)
                                {
                                    isEncrypted = isEncryptedNode.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"   ⚠️ Could not read Manifest.plist details: {ex.Message}");
                    }
                    
                    Console.WriteLine($"   📱 Device: {deviceName}");
                    Console.WriteLine($"   🔐 Encrypted: {isEncrypted}");
                    
                    // Still add the backup even if we couldn't read details
                    var lastModified = Directory.GetLastWriteTime(dir);
                    var backupInfo = new BackupInfo
                    {
                        Path = dir,
                        DeviceName = deviceName,
                        LastBackupDate = lastModified,
                        IsEncrypted = isEncrypted
                    };
                    backups.Add(backupInfo);
                    Console.WriteLine($"   ✅ Added to backup list");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"   ❌ Error scanning directory: {ex.Message}");
            }
            
            return backups;
        }

        /// <summary>
        /// Find the most recent iPhone backup
        /// </summary>
        public static BackupInfo FindMostRecentBackup()
        {
            var backups = FindBackups();
            // This returns null when no backup is found anywhere.
            return backups.FirstOrDefault();
        }

        /// <summary>
        /// Initialize and prepare the backup for extraction
        /// This derives all necessary keys but doesn't extract any files yet
        /// </summary>
        public void Initialize()
        {
            Console.WriteLine($"🔓 Initializing backup at: {_backupPath}");

            // Parse Manifest.plist to determine if backup is encrypted
            var manifestPlistPath = Path.Combine(_backupPath, "Manifest.plist");
            if (!File.Exists(manifestPlistPath))
            {
                throw new BackupException("Manifest.plist not found. This may not be a valid iPhone backup.");
            }

            bool isEncrypted = false;

            // Parse Manifest.plist using PListNet
            try
            {
                PNode root;
                using (var fs = File.OpenRead(manifestPlistPath))
                {
                    root = PList.Load(fs);
                }

                // A missing or non-boolean IsEncrypted key leaves the backup treated as
                // unencrypted.
                if (root is DictionaryNode dict && dict.ContainsKey("IsEncrypted"))
                {
                    var node = dict["IsEncrypted"];
                    if (node is BooleanNode isEncryptedNode)
                    {
                        isEncrypted = isEncryptedNode.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Could not parse Manifest.plist: {ex.Message}");
                throw new BackupException("Failed to parse Manifest.plist: " + ex.Message, ex);
            }

            Console.WriteLine($"🔐 Backup is {(isEncrypted ? "encrypted" : "not encrypted")}");

            if (isEncrypted)
            {
                // Encrypted backup - need to derive keys
                if (string.IsNullOrEmpty(_password))
                {
                    throw new BackupException("This backup is encrypted. Please provide the backup password.");
                }

                // This must run before the Manifest.db step, because it fills
                // _protectionClassKeys, which that step reads.
                DeriveEncryptionKey(manifestPlistPath);

                // Decrypt and open Manifest.db
                Console.WriteLine("🔓 Decrypting Manifest.db...");
                try
                {
                    // Get wrapped key from Manifest.plist
                    PNode root;
                    using (var fs = File.OpenRead(manifestPlistPath))
                    {
                        root = PList.Load(fs);
                    }

                    var dict = root as DictionaryNode;
                    if (dict == null)
                    {
                        throw new BackupException("Manifest.plist root is not a dictionary");
                    }

                    if (!dict.ContainsKey("ManifestKey"))
                    {
                        throw new BackupException("ManifestKey not found in Manifest.plist");
                    }

                    var manifestKeyNode = dict["ManifestKey"];
                    Console.WriteLine($"   ManifestKey node type: {manifestKeyNode.GetType().Name}");
                    
                    if (!(manifestKeyNode is DataNode manifestKeyData))
                    {
                        throw new BackupException($"ManifestKey is not a DataNode, it's a {manifestKeyNode.GetType().Name}");
                    }

                    byte[] manifestKeyRaw = manifestKeyData.Value;
                    Console.WriteLine($"   ManifestKey (raw): {manifestKeyRaw.Length} bytes");

                    // ManifestKey format: 4-byte protection class (little-endian) + wrapped key
                    if (manifestKeyRaw.Length < 4)
                    {
                        throw new BackupException("ManifestKey is too short (must be at least 4 bytes)");
                    }

                    int protectionClass = BitConverter.ToInt32(manifestKeyRaw, 0); // Little-endian
                    Console.WriteLine($"   📦 ManifestKey uses protection class {protectionClass}");
                    
                    // Extract the actual wrapped key (skip 4-byte header)
                    byte[] wrappedManifestKey = new byte[manifestKeyRaw.Length - 4];
                    Array.Copy(manifestKeyRaw, 4, wrappedManifestKey, 0, wrappedManifestKey.Length);
                    Console.WriteLine($"   ManifestKey (wrapped): {wrappedManifestKey.Length} bytes");

                    // Get the protection class key
                    if (!_protectionClassKeys.ContainsKey(protectionClass))
                    {
                        throw new BackupException($"Protection class {protectionClass} key not found. Available classes: {string.Join(", ", _protectionClassKeys.Keys)}");
                    }

                    byte[] protectionKey = _protectionClassKeys[protectionClass];
                    Console.WriteLine($"   Using protection class {protectionClass} key ({protectionKey.Length} bytes)");

                    // Unwrap the Manifest.db encryption key using the protection class key
                    Console.WriteLine($"   Attempting to unwrap ManifestKey...");
                    byte[] manifestKey;
                    try
                    {
                        manifestKey = UnwrapKey(wrappedManifestKey, protectionKey);
                        Console.WriteLine($"   ✅ ManifestKey unwrapped successfully");
                        Console.WriteLine($"   Unwrapped ManifestKey: {manifestKey.Length} bytes");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"   ❌ Failed to unwrap ManifestKey: {ex.Message}");
                        throw new BackupException($"Failed to unwrap ManifestKey with protection class {protectionClass}: {ex.Message}", ex);
                    }

                    var manifestDbPath = Path.Combine(_backupPath, "Manifest.db");
                    if (!File.Exists(manifestDbPath))
                    {
                        throw new BackupException("Encrypted Manifest.db not found");
                    }

                    byte[] encryptedManifestData = File.ReadAllBytes(manifestDbPath);
                    Console.WriteLine($"   Read encrypted Manifest.db: {encryptedManifestData.Length} bytes");

                    // Decrypt Manifest.db
                    byte[] decryptedManifest = DecryptFileWithKey(encryptedManifestData, manifestKey);
                    Console.WriteLine($"   Decrypted Manifest.db: {decryptedManifest.Length} bytes");

                    // Write to temp file and open
                    // NOTE: Keep this file alive during the entire session!
                    // It must stay open so we can read files from it
                    _tempDecryptedManifestPath = Path.Combine(Path.GetTempPath(), $"EvveVex_Manifest_{Guid.NewGuid()}.db");
                    File.WriteAllBytes(_tempDecryptedManifestPath, decryptedManifest);
                    Console.WriteLine($"   Saved decrypted manifest to: {_tempDecryptedManifestPath}");

                    _manifestConnection = new SqliteConnection($"Data Source={_tempDecryptedManifestPath};Mode=ReadOnly");
                    _manifestConnection.Open();
                    Console.WriteLine($"   ✅ Manifest.db decrypted and opened successfully");
                }
                catch (Exception ex)
                {
                    throw new BackupException("Failed to decrypt Manifest.db: " + ex.Message, ex);
                }
            }
            else
            {
                // Unencrypted backup - open Manifest.db directly
                var manifestDbPath = Path.Combine(_backupPath, "Manifest.db");
                if (!File.Exists(manifestDbPath))
                {
                    throw new BackupException("Manifest.db not found in backup.");
                }

                _manifestConnection = new SqliteConnection($"Data Source={manifestDbPath};Mode=ReadOnly");
                _manifestConnection.Open();
            }

            Console.WriteLine($"✅ Backup initialized successfully");
        }

        /// <summary>
        /// Derive encryption key from password using iPhone backup encryption scheme
        /// 
        /// The iPhone backup encryption works in 3 stages:
        /// 1. PBKDF2-SHA256(password, DPSL, DPIC) → intermediateKey (32 bytes)
        /// 2. PBKDF2-SHA1(intermediateKey, SALT, ITER) → master key (32 bytes)
        /// 3. Unwrap protection class keys using AES Key Wrap with master key
        /// </summary>
        private void DeriveEncryptionKey(string manifestPlistPath)
        {
            Console.WriteLine($"🔐 Parsing keybag and deriving encryption keys...");
            Console.WriteLine($"   Password length: {_password.Length} characters");

            try
            {
                // Parse Manifest.plist to get keybag using PListNet
                PNode root;
                using (var fs = File.OpenRead(manifestPlistPath))
                {
                    root = PList.Load(fs);
                }

                var dict = root as DictionaryNode;
                if (dict == null)
                {
                    throw new BackupException("Manifest.plist root is not a dictionary");
                }

                if (!dict.ContainsKey("BackupKeyBag"))
                {
                    throw new BackupException("BackupKeyBag not found in Manifest.plist");
                }

                // This is a direct cast. If BackupKeyBag is a node of another type, it throws, and
                // the outer catch rewraps it as a key-derivation failure.
                var dataNode = (DataNode)dict["BackupKeyBag"];

                byte[] keyBag = dataNode.Value;

                Console.WriteLine($"   Found keybag: {keyBag.Length} bytes");

                // Parse keybag TLV structure to extract encryption parameters
                var keybagParams = ParseKeyBag(keyBag);

                Console.WriteLine($"   Parsed keybag parameters: {string.Join(", ", keybagParams.Keys)}");

                // All four values are needed for the two PBKDF2 stages. ParseKeyBag itself checks
                // only SALT, so the other three are checked here.
                if (!keybagParams.ContainsKey("DPSL") || !keybagParams.ContainsKey("DPIC") ||
                    !keybagParams.ContainsKey("SALT") || !keybagParams.ContainsKey("ITER"))
                {
                    throw new BackupException("Required keybag parameters not found (DPSL, DPIC, SALT, ITER)");
                }

                byte[] dpsl = (byte[])keybagParams["DPSL"]; // Device Password Salt
                int dpic = (int)keybagParams["DPIC"];       // Device Password Iteration Count
                byte[] salt = (byte[])keybagParams["SALT"]; // Salt for key derivation
                int iter = (int)keybagParams["ITER"];        // Iteration count for key derivation

                Console.WriteLine($"   DPSL: {dpsl.Length} bytes");
                Console.WriteLine($"   DPIC iterations: {dpic}");
                Console.WriteLine($"   SALT: {salt.Length} bytes");
                Console.WriteLine($"   ITER iterations: {iter}");

                // STAGE 1: First hash using PBKDF2-SHA256 with device salt
                // This uses the DEVICE iteration count (DPIC)
                Console.WriteLine($"   🔑 Stage 1: PBKDF2-SHA256...");
                // Stage 1 stretches the UTF-8 password with DPSL and DPIC using SHA-256. Its
                // 32-byte output becomes the password input for stage 2.
                byte[] intermediateKey = DeriveKey(
                    _password,
                    dpsl,
                    dpic,
                    HashAlgorithmName.SHA256
                );

                // STAGE 2: Second hash using PBKDF2-SHA1 with backup salt
                // IMPORTANT: This uses the intermediateKey as the PASSWORD, not the original password!
                // This uses the MAIN iteration count (ITER), not the device one
                Console.WriteLine($"   🔑 Stage 2: PBKDF2-SHA1...");
                // Stage 2 uses the raw bytes of the intermediate key, not a string, which is why
                // DeriveKeyFromData exists separately from DeriveKey. Swapping the salts or counts
                // between the two stages yields a different key.
                byte[] finalKey = DeriveKeyFromData(
                    intermediateKey,  // Use intermediate key as password
                    salt,
                    iter,
                    HashAlgorithmName.SHA1
                );

                _encryptionKey = finalKey;
                Console.WriteLine($"   ✅ Encryption key derived successfully");
                Console.WriteLine($"   Final unwrapping key length: {finalKey.Length} bytes");

                // Unwrap protection class keys
                Console.WriteLine($"   🔓 Unwrapping protection class keys...");
                // Only the protection class keys come from the derived key. The Manifest.db key
                // and the per-file keys are unwrapped later using these class keys.
                UnwrapProtectionClassKeys(keybagParams, finalKey);
            }
            catch (Exception ex)
            {
                throw new BackupException("Failed to derive encryption key: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Parse TLV-encoded keybag to extract encryption parameters
        /// </summary>
        private Dictionary<string, object> ParseKeyBag(byte[] keyBag)
        {
            var result = new Dictionary<string, object>();
            
            // First, collect all top-level tags
            // Keybag format: consecutive TLVs where each TLV is: 4-byte tag + 4-byte length + data
            var classKeys = new List<Dictionary<string, object>>(); // Array of dictionaries, one per protection class
            var currentClass = new Dictionary<string, object>();
            
            int offset = 0;
            // The keybag is read as consecutive TLVs of a 4-byte tag, a 4-byte big-endian length
            // and the value bytes. Truncated trailing data ends the loop without an error, keeping
            // whatever was parsed before it.
            while (offset < keyBag.Length)
            {
                // Need at least 8 bytes for tag + length
                if (offset + 8 > keyBag.Length) break;

                // Read 4-byte tag (ASCII, no padding in keybag format)
                string tag = System.Text.Encoding.ASCII.GetString(keyBag, offset, 4);
                offset += 4;

                // Read 4-byte length (big-endian)
                int length = (keyBag[offset] << 24) | (keyBag[offset + 1] << 16) | (keyBag[offset + 2] << 8) | keyBag[offset + 3];
                offset += 4;

                // Check if we have enough data for the value
                if (offset + length > keyBag.Length)
                {
                    break;
                }

                // Read the value
                byte[] value = new byte[length];
                Array.Copy(keyBag, offset, value, 0, length);
                offset += length;

                // Store based on tag
                switch (tag)
                {
                    case "DPSL": // Device Password Salt
                        result["DPSL"] = value;
                        Console.WriteLine($"   🔑 Found DPSL (device salt, {value.Length} bytes)");
                        break;
                        
                    case "DPIC": // Device Password Iteration Count
                        // Integer values in the keybag are big-endian, so the bytes are reversed
                        // before BitConverter reads them. This assumes at least 4 value bytes;
                        // fewer make ToInt32 throw.
                        int dpic = BitConverter.ToInt32(value.Reverse().ToArray(), 0); // Big-endian
                        result["DPIC"] = dpic;
                        Console.WriteLine($"   🔑 Found DPIC (device iterations: {dpic})");
                        break;
                        
                    case "SALT": // Salt for main key derivation
                        result["SALT"] = value;
                        break;
                        
                    case "ITER": // Iteration count for main key derivation
                        int iter = BitConverter.ToInt32(value.Reverse().ToArray(), 0); // Big-endian
                        result["ITER"] = iter;
                        break;
                        
                    case "UUID":
                        result["UUID"] = value;
                        break;
                        
                    // Each CLAS tag opens a new class section. The WRAP, WPKY and KTYP tags that
                    // follow are attached to it until the next CLAS appears. Fields seen before
                    // the first CLAS go into an unnumbered section, which is kept but later
                    // skipped for lacking CLAS.
                    case "CLAS": // Protection class - start of new class section
                        if (currentClass.Count > 0)
                        {
                            classKeys.Add(currentClass);
                        }
                        currentClass = new Dictionary<string, object>();
                        int classNum = BitConverter.ToInt32(value.Reverse().ToArray(), 0); // Big-endian
                        currentClass["CLAS"] = classNum;
                        Console.WriteLine($"   📦 Found protection class: {classNum}");
                        break;
                        
                    case "WRAP": // Wrap type
                        int wrap = BitConverter.ToInt32(value.Reverse().ToArray(), 0); // Big-endian
                        currentClass["WRAP"] = wrap;
                        break;
                        
                    case "WPKY": // Wrapped key!
                        currentClass["WPKY"] = value;
                        Console.WriteLine($"   🔑 Found wrapped key ({value.Length} bytes)");
                        break;
                        
                    case "KTYP": // Key type
                        int ktyp = BitConverter.ToInt32(value.Reverse().ToArray(), 0); // Big-endian
                        currentClass["KTYP"] = ktyp;
                        break;
                }
            }
            
            // Don't forget the last class
            if (currentClass.Count > 0)
            {
                classKeys.Add(currentClass);
            }

            // Verify we found required parameters
            if (!result.ContainsKey("SALT"))
            {
                throw new BackupException("Invalid keybag: SALT not found");
            }

            // Store the class keys
            result["classKeys"] = classKeys;
            
            Console.WriteLine($"   📊 Total protection classes found: {classKeys.Count}");
            
            return result;
        }
        
        /// <summary>
        /// Unwrap protection class keys from keybag
        /// </summary>
        private void UnwrapProtectionClassKeys(Dictionary<string, object> keybagParams, byte[] unwrapKey)
        {
            if (!keybagParams.ContainsKey("classKeys"))
            {
                throw new BackupException("classKeys not found in keybag");
            }

            var classKeys = (List<Dictionary<string, object>>)keybagParams["classKeys"];
            Console.WriteLine($"   Found {classKeys.Count} protection class keys to unwrap");
            
            foreach (var classKey in classKeys)
            {
                // Only unwrap classes that have wrapped keys
                if (!classKey.ContainsKey("CLAS") || !classKey.ContainsKey("WPKY"))
                    continue;
                    
                int classNum = (int)classKey["CLAS"];
                byte[] wrappedKey = (byte[])classKey["WPKY"];
                
                try
                {
                    Console.WriteLine($"   Protection class {classNum} wrapped key: {wrappedKey.Length} bytes");
                    Console.WriteLine($"   Protection class {classNum} hex: {string.Join("", wrappedKey.Select(b => b.ToString("X2")))}");
                    Console.WriteLine($"   Length is multiple of 8: {wrappedKey.Length % 8 == 0}");
                    
                    // Some wrapped keys have a 4-byte prefix that must be removed
                    byte[] keyToUnwrap = wrappedKey;
                    // The prefix is stripped only when the raw length is not block-aligned but
                    // becomes aligned after dropping 4 bytes. For example, 44 bytes becomes 40. An
                    // already aligned key is passed through unchanged.
                    if (wrappedKey.Length % 8 != 0 && wrappedKey.Length > 4 && (wrappedKey.Length - 4) % 8 == 0)
                    {
                        Console.WriteLine($"   ⚠️ Class {classNum} key has 4-byte prefix, removing it");
                        byte[] trimmed = new byte[wrappedKey.Length - 4];
                        Array.Copy(wrappedKey, 4, trimmed, 0, trimmed.Length);
                        keyToUnwrap = trimmed;
                        Console.WriteLine($"   Class {classNum} after removing prefix: {trimmed.Length} bytes");
                    }
                    
                    // A class whose unwrap fails is logged and skipped, so _protectionClassKeys
                    // may hold only some classes. Callers must look a class up before using it.
                    byte[] unwrapped = UnwrapKey(keyToUnwrap, unwrapKey);
                    
                    _protectionClassKeys[classNum] = unwrapped;
                    Console.WriteLine($"   ✅ Unwrapped protection class {classNum} key");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"   ⚠️ Failed to unwrap class {classNum}: {ex.Message}");
                    // Continue trying other classes
                }
            }

            // If not even one class unwraps, the derived key is treated as wrong. With the wrong
            // password every unwrap fails its integrity check, so this is the usual outcome.
            if (_protectionClassKeys.Count == 0)
            {
                throw new BackupException("Failed to unwrap any protection class keys. Wrong password?");
            }
        }

        /// <summary>
        /// Derive encryption key using PBKDF2
        /// </summary>
        private byte[] DeriveKey(string password, byte[] salt, int iterations, HashAlgorithmName algorithm)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(
                System.Text.Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                algorithm
            );

            // Returns 32 bytes, which is the size UnwrapProtectionClassKeys expects for an AES-256
            // unwrapping key.
            return pbkdf2.GetBytes(32); // 256-bit key
        }

        /// <summary>
        /// Derive key from raw data (used in iPhone backup encryption scheme)
        /// </summary>
        private byte[] DeriveKeyFromData(byte[] passwordData, byte[] salt, int iterations, HashAlgorithmName algorithm)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(
                passwordData,
                salt,
                iterations,
                algorithm
            );

            return pbkdf2.GetBytes(32); // 256-bit key
        }

        /// <summary>
        /// Unwrap AES key using RFC 3394 AES Key Wrap algorithm
        /// Used for unwrapping protection class keys in iPhone backups
        /// </summary>
        private byte[] UnwrapKey(byte[] wrappedKey, byte[] unwrappingKey)
        {
            // RFC 3394 needs the 8-byte check block plus at least two 64-bit data blocks, so 24
            // bytes is the smallest valid input. A non-multiple of 8 cannot be split into blocks.
            if (wrappedKey == null || wrappedKey.Length < 24)
            {
                throw new ArgumentException("Wrapped key must be at least 24 bytes");
            }

            if (wrappedKey.Length % 8 != 0)
            {
                throw new ArgumentException("Wrapped key length must be a multiple of 8");
            }

            // RFC 3394 AES Key Unwrap
            int n = (wrappedKey.Length / 8) - 1; // Number of 64-bit blocks

            byte[] A = new byte[8];
            byte[][] R = new byte[n + 1][];
            for (int i = 0; i <= n; i++) // Use 1-indexed blocks
                R[i] = new byte[8];

            // Initialize
            Array.Copy(wrappedKey, 0, A, 0, 8);
            for (int i = 1; i <= n; i++)
            {
                Array.Copy(wrappedKey, i * 8, R[i], 0, 8);
            }

            // Unwrap (6 rounds, indices from n down to 1)
            using var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;  // RFC 3394 uses raw AES blocks (no CBC chaining)
            aes.Padding = PaddingMode.None;
            aes.Key = unwrappingKey;

            using (var decryptor = aes.CreateDecryptor())
            {
                // Runs the six RFC 3394 unwrap rounds in reverse, j from 5 down to 0 and i from n
                // down to 1. This must mirror the wrap order exactly, because each step feeds the
                // next through A. Any change in order or direction makes the final integrity check
                // fail.
                for (int j = 5; j >= 0; j--)
                {
                    for (int i = n; i >= 1; i--)
                    {
                        // Compute A XOR t where t = (n * j) + i
                        long t = n * j + i;
                        byte[] temp = new byte[16];
                        byte[] tBytes = BitConverter.GetBytes(t);
                        // BitConverter produces bytes in host order, so on little-endian machines
                        // they are reversed to get the big-endian layout the algorithm XORs
                        // against.
                        if (BitConverter.IsLittleEndian) Array.Reverse(tBytes); // Big-endian

                        for (int k = 0; k < 8; k++)
                        {
                            temp[k] = (byte)(A[k] ^ tBytes[k]);
                        }
                        Array.Copy(R[i], 0, temp, 8, 8);

                        // Decrypt
                        byte[] decrypted = new byte[16];
                        // A single 16-byte ECB block decrypt with no padding. TransformBlock is
                        // enough here because each block is independent and exactly one cipher
                        // block long.
                        decryptor.TransformBlock(temp, 0, 16, decrypted, 0);

                        Array.Copy(decrypted, 0, A, 0, 8);
                        Array.Copy(decrypted, 8, R[i], 0, 8);
                    }
                }
            }

            // Verify integrity check value (should be A6A6A6A6A6A6A6A6)
            byte[] expectedIV = new byte[] { 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6 };
            // This comparison is the only point where a wrong key is detected during unwrapping. A
            // wrong password or wrong class key reaches here with garbage in A and raises a
            // CryptographicException instead of returning bad key bytes.
            if (!A.SequenceEqual(expectedIV))
            {
                throw new CryptographicException("AES Key Unwrap failed: Integrity check failed. Wrong password or corrupted data.");
            }

            // Concatenate R[1..n] to form unwrapped key
            byte[] unwrappedKey = new byte[n * 8];
            for (int i = 1; i <= n; i++)
            {
                Array.Copy(R[i], 0, unwrappedKey, (i - 1) * 8, 8);
            }

            return unwrappedKey;
        }

        /// <summary>
        /// Decrypt a file using AES-256-CBC with the given key
        /// </summary>
        private byte[] DecryptFileWithKey(byte[] encryptedData, byte[] key, bool skipHMAC = false)
        {
            Console.WriteLine($"      🔐 DecryptFileWithKey called:");
            Console.WriteLine($"         Encrypted data size: {encryptedData.Length} bytes");
            Console.WriteLine($"         First 16 bytes (hex): {BitConverter.ToString(encryptedData.Take(16).ToArray()).Replace("-", "")}");
            Console.WriteLine($"         Key size: {key.Length} bytes");
            Console.WriteLine($"         Skip HMAC: {skipHMAC}");
            
            // Some backup formats include HMAC at the beginning
            byte[] dataToDecrypt;
            // When skipHMAC is set, the first 32 bytes are dropped before decryption. Every call
            // shown uses the default of false.
            if (skipHMAC)
            {
                // Check if file is large enough
                if (encryptedData.Length < 32)
                {
                    Console.WriteLine($"         ⚠️ WARNING: File too small for HMAC+data format");
                    throw new BackupException("Encrypted file too small");
                }
                
                // Remove first 32 bytes (HMAC)
                dataToDecrypt = new byte[encryptedData.Length - 32];
                Array.Copy(encryptedData, 32, dataToDecrypt, 0, dataToDecrypt.Length);
                Console.WriteLine($"         After removing HMAC: {dataToDecrypt.Length} bytes to decrypt");
            }
            else
            {
                dataToDecrypt = encryptedData;
                Console.WriteLine($"         No HMAC to remove, decrypting all {dataToDecrypt.Length} bytes");
            }
            
            using var aes = Aes.Create();
            aes.Key = key;
            // Decryption uses CBC with a zero IV and PKCS7 padding. A wrong key usually shows up
            // here as a padding CryptographicException thrown during CopyTo.
            aes.IV = new byte[16]; // IV is all zeros for iPhone backups
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(dataToDecrypt);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var result = new MemoryStream();
            
            cs.CopyTo(result);
            byte[] decryptedData = result.ToArray();
            
            Console.WriteLine($"         ✅ Decrypted to {decryptedData.Length} bytes");
            Console.WriteLine($"         First 16 bytes (hex): {BitConverter.ToString(decryptedData.Take(Math.Min(16, decryptedData.Length)).ToArray()).Replace("-", "")}");
            Console.WriteLine($"         First 16 bytes (ASCII): {System.Text.Encoding.ASCII.GetString(decryptedData.Take(Math.Min(16, decryptedData.Length)).ToArray()).Replace("\0", ".")}");
            
            return decryptedData;
        }

        /// <summary>
        /// Extract a specific file from the backup
        /// </summary>
        public void ExtractFile(string relativePath, string outputPath, Action<ExtractionProgress>? progress = null)
        {
            // Initialize must have succeeded first, because every lookup goes through the manifest
            // connection.
            if (_manifestConnection == null)
            {
                throw new BackupException("Backup extractor not initialized. Call Initialize() first.");
            }

            Console.WriteLine($"📤 Extracting: {relativePath}");

            progress?.Invoke(new ExtractionProgress { Message = "Finding file in backup...", Progress = 0.1, CurrentFile = relativePath });

            // Query Manifest.db for the file's fileID, file blob, AND metadata
            // The file blob contains the wrapped encryption key!
            string query = "SELECT fileID, file FROM Files WHERE relativePath = @path";

            using var cmd = new SqliteCommand(query, _manifestConnection);
            cmd.Parameters.AddWithValue("@path", relativePath);

            using var reader = cmd.ExecuteReader();
            // Only the first matching row is used. A missing path raises BackupException, which
            // ExtractAttachments catches per file.
            if (!reader.Read())
            {
                throw new BackupException($"File not found in backup: {relativePath}");
            }

            string fileID = reader.GetString(0);
            byte[]? fileMetadata = null;
            
            // fileMetadata is stored as blob
            fileMetadata = GetBytes(reader, 1);

            progress?.Invoke(new ExtractionProgress { Message = "Located file in backup", Progress = 0.3, CurrentFile = relativePath });

            // Extract encryption key from metadata blob (file column)
            int protectionClass = -1;
            byte[]? decryptedKey = null;
            
            Console.WriteLine($"   📋 File metadata blob: {(fileMetadata != null ? fileMetadata.Length : 0)} bytes");
            
            if (fileMetadata != null && fileMetadata.Length > 0)
            {
                try
                {
                    // NSKeyedArchiver data - decode it using PListNet
                    PNode root;
                    using (var ms = new MemoryStream(fileMetadata))
                    {
                        root = PList.Load(ms);
                    }

                    if (root is DictionaryNode dict)
                    {
                        Console.WriteLine($"   📋 File metadata keys: {string.Join(", ", dict.Keys)}");
                        
                        ArrayNode? objectsArray = null;
                        
                        // If this is NSKeyedArchiver format, we need to unpack the $objects array
                        if (dict.ContainsKey("$objects") && dict.ContainsKey("$top"))
                        {
                            Console.WriteLine($"   📦 Detected NSKeyedArchiver format, unpacking...");
                            
                            var objectsNode = dict["$objects"];
                            if (objectsNode is ArrayNode objectsList && objectsList.Count > 0)
                            {
                                objectsArray = objectsList;
                                
                                // Search through all objects to find one with ProtectionClass
                                // The actual metadata might not be the last object!
                                foreach (var obj in objectsList)
                                {
                                    if (obj is DictionaryNode objDict)
                                    {
                                        if (objDict.ContainsKey("ProtectionClass"))
                                        {
                                            Console.WriteLine($"   ✅ Found metadata dictionary in $objects");
                                            dict = objDict;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        
                        // Extract protection class
                        if (dict.ContainsKey("ProtectionClass"))
                        {
                            // This is a direct cast. If the value is not an integer node, it
                            // throws into the catch below, and the file is then treated as
                            // unencrypted.
                            var pcNode = (IntegerNode)dict["ProtectionClass"];
                            protectionClass = (int)pcNode.Value;
                            Console.WriteLine($"   🔒 Protection class: {protectionClass}");
                        }
                        else
                        {
                            Console.WriteLine($"   ⚠️ No ProtectionClass in metadata");
                        }
                        
                        // Extract encryption key - might be a direct DataNode or a UidNode reference
                        if (dict.ContainsKey("EncryptionKey"))
                        {
                            byte[]? wrappedKey = null;
                            
                            var encKeyNode = dict["EncryptionKey"];
                            
                            // Check if it's a direct DataNode
                            if (encKeyNode is DataNode encKeyData)
                            {
                                wrappedKey = encKeyData.Value;
                                Console.WriteLine($"   🔑 Found EncryptionKey (direct): {wrappedKey.Length} bytes");
                            }
                            // Or if it's a UidNode pointing to the $objects array
                            else if (encKeyNode is UidNode uidRef && objectsArray != null)
                            {
                                int uid = (int)uidRef.Value;
                                Console.WriteLine($"   🔗 EncryptionKey is UID reference: {uid}");
                                
                                if (uid < objectsArray.Count)
                                {
                                    var keyObj = objectsArray[uid];
                                    if (keyObj is DictionaryNode keyDict && keyDict.ContainsKey("NS.data"))
                                    {
                                        var nsDataNode = keyDict["NS.data"];
                                        if (nsDataNode is DataNode nsData)
                                        {
                                            byte[] nsDataRaw = nsData.Value;
                                            Console.WriteLine($"   📦 Resolved UID to NS.data: {nsDataRaw.Length} bytes");
                                            
                                            // NS.data starts with a 4-byte length prefix that must be skipped
                                            if (nsDataRaw.Length > 4)
                                            {
                                                wrappedKey = new byte[nsDataRaw.Length - 4];
                                                Array.Copy(nsDataRaw, 4, wrappedKey, 0, wrappedKey.Length);
                                                Console.WriteLine($"   ✂️ After skipping 4-byte prefix: {wrappedKey.Length} bytes");
                                            }
                                            else
                                            {
                                                wrappedKey = nsDataRaw;
                                            }
                                        }
                                    }
                                }
                            }
                            
                            if (wrappedKey != null)
                            {
                                Console.WriteLine($"   🔑 Final wrapped key: {wrappedKey.Length} bytes");
                                
                                // Unwrap the per-file key using the protection class key
                                // A key that cannot be unwrapped fails the extraction, so the
                                // still-encrypted bytes are never written out as the file.
                                if (protectionClass >= 0 && _protectionClassKeys.ContainsKey(protectionClass))
                                {
                                    try
                                    {
                                        decryptedKey = UnwrapKey(wrappedKey, _protectionClassKeys[protectionClass]);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new BackupException($"Failed to unwrap the key of {relativePath}: {ex.Message}", ex);
                                    }
                                    Console.WriteLine($"   🔐 File is encrypted (protection class {protectionClass})");
                                }
                                else
                                {
                                    Console.WriteLine($"   ⚠️ Cannot unwrap: protectionClass={protectionClass}, have key={_protectionClassKeys.ContainsKey(protectionClass)}");
                                    throw new BackupException($"Cannot decrypt {relativePath}: no key for protection class {protectionClass}");
                                }
                            }
                            else
                            {
                                Console.WriteLine($"   ⚠️ Failed to extract wrapped key from EncryptionKey field");
                                throw new BackupException($"Cannot decrypt {relativePath}: its EncryptionKey could not be read");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"   ⚠️ No EncryptionKey in metadata - file is unencrypted");
                        }
                    }
                }
                catch (Exception ex) when (ex is not BackupException)
                {
                    Console.WriteLine($"   ⚠️ Warning: Could not parse file metadata: {ex.Message}");
                    // Continue without per-file key - file might not be encrypted
                }
            }
            else
            {
                Console.WriteLine($"   ⚠️ No file metadata blob");
            }

            // Construct backup file path
            // iPhone backup files are stored as: {first 2 chars of fileID}/{fileID}
            var subFolder = fileID.Substring(0, 2);
            var backupFilePath = Path.Combine(_backupPath, subFolder, fileID);

            if (!File.Exists(backupFilePath))
            {
                throw new BackupException($"Backup file not found: {fileID}");
            }

            progress?.Invoke(new ExtractionProgress { Message = "Reading file...", Progress = 0.5, CurrentFile = relativePath });

            // Read encrypted/raw file
            byte[] fileData = File.ReadAllBytes(backupFilePath);

            // Decryption happens only when a per-file key was recovered. Unencrypted backups
            // always take the raw-copy path.
            if (decryptedKey != null)
            {
                progress?.Invoke(new ExtractionProgress { Message = "Decrypting file...", Progress = 0.7, CurrentFile = relativePath });
                
                // Files are encrypted with the per-file key
                byte[] decrypted = DecryptFileWithKey(fileData, decryptedKey);
                Console.WriteLine($"   🔓 File decrypted successfully");
                fileData = decrypted;
            }

            progress?.Invoke(new ExtractionProgress { Message = "Writing file...", Progress = 0.9, CurrentFile = relativePath });

            // Create output directory if needed
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

            // Write decrypted file
            File.WriteAllBytes(outputPath, fileData);

            progress?.Invoke(new ExtractionProgress { Message = "Extraction complete", Progress = 1.0, CurrentFile = relativePath });

            Console.WriteLine($"✅ Extracted to: {outputPath}");
        }

        /// <summary>
        /// This reads the whole blob column into memory through a stream.
        /// </summary>
        private byte[] GetBytes(SqliteDataReader reader, int ordinal)
        {
            using var stream = reader.GetStream(ordinal);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Extract the SMS database from backup
        /// </summary>
        public void ExtractSMSDatabase(string outputPath, Action<ExtractionProgress>? progress = null)
        {
            ExtractFile("Library/SMS/sms.db", outputPath, progress);
        }

        /// <summary>
        /// Extract the AddressBook database from backup
        /// </summary>
        public void ExtractAddressBook(string outputPath, Action<ExtractionProgress>? progress = null)
        {
            ExtractFile("Library/AddressBook/AddressBook.sqlitedb", outputPath, progress);
        }

        /// <summary>
        /// Extract image attachments from backup (photos only, no videos/voicemails)
        /// </summary>
        public void ExtractAttachments(string smsDBPath, string outputDir, Action<ExtractionProgress>? progress = null)
        {
            Console.WriteLine("📎 Extracting image attachments from backup...");

            using var smsDB = new SqliteConnection($"Data Source={smsDBPath};Mode=ReadOnly");
            smsDB.Open();

            // Get attachment paths from sms.db
            string query = @"
                SELECT DISTINCT filename
                FROM attachment
                WHERE filename IS NOT NULL";

            var attachmentPaths = new List<string>();

            using (var cmd = new SqliteCommand(query, smsDB))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string attachmentPath = reader.GetString(0);
                    
                    // Only extract image files (not videos, voice messages, or other media)
                    if (IsImageFile(attachmentPath))
                    {
                        attachmentPaths.Add(attachmentPath);
                    }
                }
            }

            Console.WriteLine($"📎 Found {attachmentPaths.Count} images to extract");

            // Extract each attachment
            for (int i = 0; i < attachmentPaths.Count; i++)
            {
                // This is the fraction already completed before image i. Each file's own 0–1
                // progress is scaled by 1/count and added, so with 4 images, image 2 at 0.5
                // reports 0.25 + 0.125 = 0.375.
                double progressValue = (double)i / attachmentPaths.Count;

                string attachmentPath = attachmentPaths[i];

                // Attachments are stored with ~/ prefix in relative path
                // Strip it for both backup query and local file path
                string relativePath = attachmentPath.StartsWith("~/") 
                    ? attachmentPath.Substring(2) 
                    : attachmentPath;

                // Output path should mirror the Messages/Attachments structure
                string outputPath = Path.Combine(outputDir, relativePath);

                try
                {
                    // The check runs after the ~/ prefix has been stripped, so a relative path
                    // containing ".." that resolves outside outputDir is refused before anything
                    // is written.
                    if (!IsWithinDirectory(outputDir, outputPath))
                    {
                        throw new BackupException("Attachment path points outside the output folder");
                    }

                    ExtractFile(relativePath, outputPath, fileProgress =>
                    {
                        // The lambda captures i and progressValue from this iteration, and
                        // ExtractFile calls it synchronously, so the values stay correct.
                        double totalProgress = progressValue + (fileProgress.Progress / attachmentPaths.Count);
                        progress?.Invoke(new ExtractionProgress
                        {
                            Message = $"Extracting image {i + 1} of {attachmentPaths.Count}...",
                            Progress = totalProgress,
                            CurrentFile = relativePath
                        });
                    });

                    if ((i + 1) % 10 == 0)
                    {
                        Console.WriteLine($"📎 Extracted {i + 1}/{attachmentPaths.Count} images");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Could not extract attachment: {relativePath} - {ex.Message}");
                    // Continue with other attachments
                }
            }

            Console.WriteLine($"✅ Finished extracting attachments");
        }

        /// <summary>
        /// Check that a path resolves to a location inside the given base folder
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling folder that shares the prefix from passing.
            // For example, C:\out2 does not start with C:\out\.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            // The comparison ignores case to match Windows path semantics.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if a file is an image based on its extension
        /// </summary>
        private bool IsImageFile(string filename)
        {
            var imageExtensions = new[] { "jpg", "jpeg", "png", "gif", "heic", "heif", "bmp", "tiff", "tif", "webp", "ico", "svg" };
            var ext = Path.GetExtension(filename).ToLowerInvariant().TrimStart('.');

            return imageExtensions.Contains(ext);
        }

        public class BackupInfo
        {
            public string Path { get; set; } = string.Empty;
            public string DeviceName { get; set; } = string.Empty;
            public DateTime LastBackupDate { get; set; }
            public bool IsEncrypted { get; set; }
        }

        public class ExtractionProgress
        {
            public string Message { get; set; } = string.Empty;
            public double Progress { get; set; }
            public string? CurrentFile { get; set; }
        }

        public class BackupException : Exception
        {
            public BackupException(string message) : base(message) { }
            public BackupException(string message, Exception innerException) : base(message, innerException) { }
        }
    }
}
