using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using EvveVex.Models;

namespace EvveVex.Services
{
    /// <summary>
    /// Manages the SMS/iMessage SQLite database
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        private SqliteConnection? _connection;
        private string? _databasePath;
        private string? _attachmentBasePath;
        /// <summary>
        /// Message dates count from this UTC instant; results are converted to local time only
        /// after the offset is added, so the zero point stays fixed.
        /// </summary>
        private static readonly DateTime MacEpoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private ContactManager? _contactManager;

        /// <summary>
        /// Open and load a database file
        /// </summary>
        public List<Conversation> LoadDatabase(string databasePath, string? attachmentBasePath = null, ContactManager? contactManager = null, Action<string, double>? progress = null)
        {
            // Close existing connection if open
            CloseDatabase();

            Console.WriteLine($"📂 Opening database at: {databasePath}");

            // State from any earlier load is overwritten here, after CloseDatabase has dropped the
            // old connection, so paths and contacts always match the open file.
            _databasePath = databasePath;
            // When no attachment folder is given, attachments are looked for next to the database
            // file; this can be null for a bare file name, which later resolution treats as "no
            // base path".
            _attachmentBasePath = attachmentBasePath ?? Path.GetDirectoryName(databasePath);
            _contactManager = contactManager;

            // Open read-only connection
            _connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
            // Read-only mode means nothing in this class writes to the source file; edits happen
            // only on a separate copy in SaveEditedCopy.
            _connection.Open();

            Console.WriteLine($"✅ Database opened successfully");

            try
            {
                Console.WriteLine($"   🔧 Setting PRAGMA journal_mode...");
                // Failure here is logged and ignored, because on a read-only connection changing
                // the journal mode may be refused and loading should still go on.
                using (var pragmaCommand = new SqliteCommand("PRAGMA journal_mode=DELETE", _connection))
                {
                    var result = pragmaCommand.ExecuteScalar();
                    Console.WriteLine($"   ✅ PRAGMA journal_mode result: {result}");
                }
            }
            catch (Exception pragmaEx)
            {
                Console.WriteLine($"   ⚠️ PRAGMA failed (non-fatal): {pragmaEx.Message}");
            }

            try
            {
                Console.WriteLine($"   🔍 Checking database schema...");
                // The table check runs before any real query so a wrong file fails with a clear
                // message instead of a SQL error deep inside FetchConversations.
                using (var tablesCommand = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name", _connection))
                using (var tableReader = tablesCommand.ExecuteReader())
                {
                    var tables = new List<string>();
                    while (tableReader.Read())
                    {
                        tables.Add(tableReader.GetString(0));
                    }
                    Console.WriteLine($"   📋 Found tables: {string.Join(", ", tables)}");

                    if (!tables.Contains("chat"))
                    {
                        throw new Exception("Database does not contain 'chat' table. This may not be a valid Messages database.");
                    }
                    if (!tables.Contains("message"))
                    {
                        throw new Exception("Database does not contain 'message' table. This may not be a valid Messages database.");
                    }
                }
            }
            catch (Exception schemaEx)
            {
                Console.WriteLine($"   ❌ Schema check failed: {schemaEx.Message}");
                // Rethrown so the caller sees the failure; the connection stays open until the
                // next LoadDatabase or Dispose.
                throw;
            }

            Console.WriteLine($"   📞 Calling FetchConversations...");

            // Fetch conversations
            var conversations = FetchConversations(progress);

            Console.WriteLine($"📊 Found {conversations.Count} conversations");

            return conversations;
        }

        /// <summary>
        /// Get all messages for a specific conversation (with Lite limit)
        /// </summary>
        public List<Message> GetMessagesForConversation(long chatID)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("Database not open. Call LoadDatabase first.");
            }

            var messages = FetchMessages(chatID);

            // Apply message limit based on license tier
            var limit = LicenseManager.GetMessageLimit();
            // The cap applies only to non-Pro users and keeps the earliest messages, since
            // FetchMessages returns them oldest first. Example: limit 500 on a 2,000-message chat
            // returns messages 1 to 500.
            if (messages.Count > limit && !LicenseManager.IsPro())
            {
                return messages.Take(limit).ToList();
            }

            return messages;
        }

        /// <summary>
        /// Close the database connection
        /// </summary>
        public void CloseDatabase()
        {
            // Safe to call repeatedly or before any load; the null-conditional calls do nothing
            // when no connection exists.
            _connection?.Close();
            _connection?.Dispose();
            _connection = null;
        }

        /// <summary>
        /// Dispose of database resources
        /// </summary>
        public void Dispose()
        {
            CloseDatabase();
        }

        // MARK: - Private Helper Methods

        private List<Conversation> FetchConversations(Action<string, double>? progress = null)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("Database not open");
            }

            var conversations = new List<Conversation>();

            // Step 1: Count total conversations
            progress?.Invoke("Counting conversations...", 0.0);

            int totalChats = 0;
            using (var countCommand = new SqliteCommand("SELECT COUNT(*) FROM chat", _connection))
            {
                // Counted up front only to scale progress; chats skipped later still count toward
                // the total, so the reported fraction can reach 1.0 before all shown chats exist.
                totalChats = Convert.ToInt32(countCommand.ExecuteScalar());
            }

            var sql = @"
                SELECT chat.ROWID, chat.chat_identifier, chat.style, chat.display_name
                FROM chat
                ORDER BY chat.ROWID DESC";

            using (var command = new SqliteCommand(sql, _connection))
            using (var reader = command.ExecuteReader())
            {
                int count = 0;
                while (reader.Read())
                {
                    count++;
                    long chatID = reader.GetInt64(0);
                    string chatIdentifier = reader.GetString(1);
                    int chatStyle = reader.GetInt32(2);
                    string? displayName = reader.IsDBNull(3) ? null : reader.GetString(3);

                    // Report progress for each conversation loaded
                    double percentComplete = (double)count / Math.Max(totalChats, 1);
                    progress?.Invoke($"Loading conversations {count} of {totalChats}...", percentComplete);

                    // Debug logging
                    var chatType = (chatIdentifier.StartsWith("chat") || chatIdentifier.Contains(";")) ? "GROUP" : "1-on-1";
                    Console.WriteLine($"💬 Chat {count}: ID={chatID}, Type={chatType}, Identifier={chatIdentifier}, Style={chatStyle}, Name={displayName ?? "nil"}");

                    // Get participants - this automatically filters out conversations with no valid participants
                    var participants = FetchParticipants(chatID);

                    // Skip this conversation if no valid participants were found (archived/hidden conversation)
                    if (participants.Count == 0)
                    {
                        Console.WriteLine($"  ⚠️ No participants found, skipping chat {chatID}");
                        continue;
                    }

                    // Get message count and preview
                    try
                    {
                        // Every message of every chat is loaded here, so load time and memory grow
                        // with the whole database, not with what is shown.
                        var messages = FetchMessages(chatID);
                        Console.WriteLine($"  📨 Found {messages.Count} messages");

                        // IMPORTANT: Filter out conversations where ALL messages have empty text
                        // (messages might only have attachments)
                        if (messages.Count > 0)
                        {
                            // Count messages that have actual text content (not null, not empty, not just whitespace)
                            int nonEmptyMessages = messages.Count(m => !string.IsNullOrWhiteSpace(m.Text));

                            // A chat made only of attachments or blank text is skipped even if it
                            // has files, since only Text is checked.
                            if (nonEmptyMessages == 0)
                            {
                                Console.WriteLine($"  ⏭️ Skipping chat {chatID} - all messages are empty");
                                continue;
                            }

                            var conversation = new Conversation(chatID.ToString(), participants, messages.Count, messages);

                            conversations.Add(conversation);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure reading one chat drops just that chat and the rest of the load
                        // continues.
                        Console.WriteLine($"  ⚠️ Error fetching messages: {ex.Message}");
                    }
                }
            }

            Console.WriteLine($"✅ Total chats found: {conversations.Count} (includes 1-on-1 and group chats)");

            // Step 3: Merge conversations
            progress?.Invoke("Merging duplicate conversations...", 0.95);

            // Merging runs after the filters, so a thread skipped as empty never joins a merge.
            var mergedConversations = MergeConversations(conversations);
            Console.WriteLine($"📦 After merging duplicates: {mergedConversations.Count} conversations");

            // Complete
            progress?.Invoke("Complete", 1.0);

            return mergedConversations;
        }

        private List<string> FetchParticipants(long chatID)
        {
            if (_connection == null)
            {
                return new List<string>();
            }

            var participants = new List<string>();

            // First, get all participants from handles
            var sql = @"
                SELECT handle.id
                FROM chat_handle_join
                JOIN handle ON chat_handle_join.handle_id = handle.ROWID
                WHERE chat_handle_join.chat_id = @chatId
                ORDER BY handle.id";

            using (var command = new SqliteCommand(sql, _connection))
            {
                command.Parameters.AddWithValue("@chatId", chatID);
                using (var reader = command.ExecuteReader())
                {
                    // Direct handle lookup worked - use those participants
                    while (reader.Read())
                    {
                        // A null handle id would throw here and abort the whole load, because this
                        // call sits outside the per-chat try block.
                        var participant = reader.GetString(0);

                        // Look up contact name if available
                        string resolvedName = participant;
                        if (_contactManager != null)
                        {
                            string? contactName = _contactManager.LookupContactName(participant);
                            if (contactName != null)
                            {
                                // Names replace raw handles, so later merging compares display
                                // names; two handles resolved to the same contact name therefore
                                // merge.
                                resolvedName = contactName;
                            }
                        }

                        participants.Add(resolvedName);
                    }
                }
            }

            Console.WriteLine($"  👥 Found {participants.Count} participants for chat {chatID}");

            return participants;
        }

        private List<Message> FetchMessages(long chatID)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("Database not open");
            }

            // First, fetch all attachments for this chat in a single query to avoid MaxPageCount issues
            var allAttachments = FetchAllAttachmentsForChat(chatID);

            var messages = new List<Message>();

            var sql = @"
                SELECT
                    message.ROWID,
                    message.text,
                    message.date,
                    message.is_from_me,
                    message.handle_id,
                    message.associated_message_guid,
                    message.associated_message_type,
                    handle.id as sender_id
                FROM message
                JOIN chat_message_join ON message.ROWID = chat_message_join.message_id
                LEFT JOIN handle ON message.handle_id = handle.ROWID
                WHERE chat_message_join.chat_id = @chatId
                ORDER BY message.date ASC";

            using (var command = new SqliteCommand(sql, _connection))
            {
                command.Parameters.AddWithValue("@chatId", chatID);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long messageID = reader.GetInt64(0);
                        string? text = reader.IsDBNull(1) ? null : reader.GetString(1);
                        // The date column is read as a double so both the seconds and nanoseconds
                        // forms fit; ConvertMacAbsoluteTime tells them apart by size.
                        double date = reader.GetDouble(2);
                        bool isFromMe = reader.GetBoolean(3);
                        string? senderID = reader.IsDBNull(7) ? null : reader.GetString(7);

                        // Convert Mac absolute time to DateTime
                        var timestamp = ConvertMacAbsoluteTime(date);

                        // Determine sender - resolve contact name
                        string sender = isFromMe ? "Me" : (senderID ?? "Unknown");
                        if (!isFromMe && senderID != null && _contactManager != null)
                        {
                            string? contactName = _contactManager.LookupContactName(senderID);
                            if (contactName != null)
                            {
                                sender = contactName;
                            }
                        }

                        // Tapback fields - associated_message_guid is TEXT in macOS
                        string? associatedMessageGUID = reader.IsDBNull(5) ? null : reader.GetString(5);

                        int? associatedMessageTypeValue = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6);

                        var message = new Message(messageID, text, timestamp, isFromMe, sender)
                        {
                            AssociatedMessageGUID = associatedMessageGUID,
                            AssociatedMessageType = associatedMessageTypeValue
                        };

                        // Look up attachments from the pre-fetched dictionary
                        if (allAttachments.TryGetValue(messageID, out var attachments))
                        {
                            // The same list object is shared with the dictionary; every message
                            // ends up with a non-null Attachments list.
                            message.Attachments = attachments;
                        }
                        else
                        {
                            // No attachments for this message, set empty list
                            message.Attachments = new List<Attachment>();
                        }

                        messages.Add(message);
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Fetch all attachments for a chat in one query, avoiding MaxPageCount issues from multiple junction table queries
        /// </summary>
        private Dictionary<long, List<Attachment>> FetchAllAttachmentsForChat(long chatID)
        {
            var attachmentsByMessageID = new Dictionary<long, List<Attachment>>();

            if (_connection == null)
            {
                return attachmentsByMessageID;
            }

            // Single query to fetch all attachments for this chat
            var sql = @"
                SELECT
                    message_attachment_join.message_id,
                    attachment.ROWID,
                    attachment.filename,
                    attachment.mime_type
                FROM attachment
                JOIN message_attachment_join ON attachment.ROWID = message_attachment_join.attachment_id
                JOIN chat_message_join ON message_attachment_join.message_id = chat_message_join.message_id
                WHERE chat_message_join.chat_id = @chatId
                ORDER BY message_attachment_join.message_id";

            using (var command = new SqliteCommand(sql, _connection))
            {
                command.Parameters.AddWithValue("@chatId", chatID);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long messageID = reader.GetInt64(0);
                        long attachmentID = reader.GetInt64(1);
                        // A missing file name becomes an empty string so path resolution never
                        // receives null.
                        string filename = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        string? mimeType = reader.IsDBNull(3) ? null : reader.GetString(3);

                        // Resolve full path to attachment file
                        string fullPath = ResolveAttachmentPath(filename);

                        var attachment = new Attachment(attachmentID, filename, mimeType, fullPath);

                        // Add to dictionary grouped by message_id
                        if (!attachmentsByMessageID.ContainsKey(messageID))
                        {
                            attachmentsByMessageID[messageID] = new List<Attachment>();
                        }
                        attachmentsByMessageID[messageID].Add(attachment);
                    }
                }
            }

            return attachmentsByMessageID;
        }

        /// <summary>
        /// This per-message lookup is not called in this class; FetchAllAttachmentsForChat does the
        /// same work for a whole chat at once.
        /// </summary>
        private List<Attachment> FetchAttachments(long messageID)
        {
            if (_connection == null)
            {
                return new List<Attachment>();
            }

            var attachments = new List<Attachment>();

            var sql = @"
                SELECT
                    attachment.ROWID,
                    attachment.filename,
                    attachment.mime_type
                FROM attachment
                JOIN message_attachment_join ON attachment.ROWID = message_attachment_join.attachment_id
                WHERE message_attachment_join.message_id = @messageId";

            using (var command = new SqliteCommand(sql, _connection))
            {
                command.Parameters.AddWithValue("@messageId", messageID);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long id = reader.GetInt64(0);
                        string filename = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        string? mimeType = reader.IsDBNull(2) ? null : reader.GetString(2);

                        // Resolve full path to attachment file
                        string fullPath = ResolveAttachmentPath(filename);

                        var attachment = new Attachment(id, filename, mimeType, fullPath);
                        attachments.Add(attachment);
                    }
                }
            }

            return attachments;
        }

        private string ResolveAttachmentPath(string filename)
        {
            // Extract just the basename from the path
            // e.g., "/Users/user/Library/Messages/Attachments/ab/00/..." -> "cc6fe74b-3e01-4735-a34a-c42b9953e699"
            if (filename.StartsWith("/"))
            {
                // Only the file name is kept because the stored absolute path points into the
                // original machine's folders, which do not exist here.
                string basename = Path.GetFileName(filename);

                if (!string.IsNullOrEmpty(_attachmentBasePath))
                {
                    // Try to find the file in the base path directory
                    string resolved = Path.Combine(_attachmentBasePath, basename);
                    if (File.Exists(resolved))
                    {
                        return resolved;
                    }
                }
            }

            // Handle Mac paths with ~ (tilde = home directory) - fallback to old behavior
            if (filename.StartsWith("~"))
            {
                // Extract basename from tilde path too
                string basename = Path.GetFileName(filename);

                // First try with attachment base path and basename
                if (!string.IsNullOrEmpty(_attachmentBasePath))
                {
                    string resolved = Path.Combine(_attachmentBasePath, basename);
                    if (File.Exists(resolved))
                    {
                        return resolved;
                    }
                }

                // Mac's home is same structure as Windows (C:\Users\username)
                string expanded = filename.Replace("~", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (File.Exists(expanded))
                {
                    return expanded;
                }
            }

            // If filename is already absolute and we have a base path
            if (!string.IsNullOrEmpty(_attachmentBasePath))
            {
                // Strip leading ~/ or / if present
                string relativePath = filename.StartsWith("~/") ? filename.Substring(2) : filename;

                string resolved = Path.Combine(_attachmentBasePath, relativePath);
                if (File.Exists(resolved))
                {
                    return resolved;
                }
            }

            // Return as-is if we can't resolve
            return filename;
        }

        /// <summary>
        /// Convert Mac Absolute Time (seconds since 2001-01-01) to DateTime
        /// Handles both seconds and nanoseconds formats
        /// </summary>
        private DateTime ConvertMacAbsoluteTime(double macAbsoluteTime)
        {
            // macOS stores timestamps differently based on the database version
            // Older format: seconds since 2001-01-01
            // Newer format (macOS 10.13+): nanoseconds since 2001-01-01

            // If the number is too large, it's probably nanoseconds
            double timeInSeconds = macAbsoluteTime;

            // Any value above 10^12 is taken as nanoseconds. Example: 700,000,000,000,000,000
            // becomes 700,000,000 seconds, about 22 years after 2001.
            if (macAbsoluteTime > 1_000_000_000_000)
            {
                // Convert nanoseconds to seconds
                timeInSeconds = macAbsoluteTime / 1_000_000_000.0;
            }

            return MacEpoch.AddSeconds(timeInSeconds).ToLocalTime();
        }

        /// <summary>
        /// Merge conversations that have the same single participant
        /// This combines phone number and email conversations for the same person
        /// </summary>
        private List<Conversation> MergeConversations(List<Conversation> conversations)
        {
            var participantToConversations = new Dictionary<string, List<Conversation>>();
            var groupConversations = new List<Conversation>();

            foreach (var conversation in conversations)
            {
                // Keep group conversations (2+ participants) separate
                if (conversation.Participants.Count >= 2)
                {
                    Console.WriteLine($"  👥 Keeping group chat with {conversation.Participants.Count} participants");
                    groupConversations.Add(conversation);
                    continue;
                }

                // For single participant conversations, group by normalized identifier
                if (conversation.Participants.Count == 0)
                {
                    continue;
                }

                var participant = conversation.Participants[0];
                // Grouping key: lowercased email, or the last ten digits of a phone number, so "+1
                // (555) 123-4567" and "5551234567" match.
                var normalized = NormalizeParticipant(participant);

                if (!participantToConversations.ContainsKey(normalized))
                {
                    participantToConversations[normalized] = new List<Conversation>();
                }
                participantToConversations[normalized].Add(conversation);
            }

            var mergedResults = new List<Conversation>();

            // Process all participants - merge if they have multiple conversations, otherwise keep as-is
            foreach (var kvp in participantToConversations)
            {
                var normalized = kvp.Key;
                var convs = kvp.Value;

                if (convs.Count > 1)
                {
                    // Merge multiple single-participant conversations
                    Console.WriteLine($"  🔗 Merging {convs.Count} conversations for {normalized}");

                    // Merge all messages from all conversations
                    var mergedMessages = new List<Message>();
                    foreach (var conv in convs)
                    {
                        mergedMessages.AddRange(conv.Messages);
                    }

                    // Sort by date
                    mergedMessages = mergedMessages.OrderBy(m => m.Date).ToList();

                    // Create merged conversation using the first conversation's properties
                    var firstConv = convs[0];
                    // The merged chat shows the first thread's name, and its ID joins the source
                    // IDs with "+", for example "12+7", so it no longer parses as one chat row ID.
                    var participant = firstConv.Participants[0];

                    var mergedConversation = new Conversation(
                        string.Join("+", convs.Select(c => c.Id)),
                        new List<string> { participant },
                        mergedMessages.Count,
                        mergedMessages
                    );

                    mergedResults.Add(mergedConversation);
                    Console.WriteLine($"    ✅ Merged into conversation with {mergedMessages.Count} messages");
                }
                else
                {
                    // Single conversation - keep as is
                    mergedResults.Add(convs[0]);
                }
            }

            // Add back all group conversations
            mergedResults.AddRange(groupConversations);

            return mergedResults;
        }

        /// <summary>
        /// Normalize a participant ID for comparison
        /// </summary>
        private string NormalizeParticipant(string participant)
        {
            // If it's an email, return as-is (lowercased)
            if (participant.Contains("@"))
            {
                return participant.ToLower();
            }

            // For phone numbers, strip all formatting
            string digits = new string(participant.Where(char.IsDigit).ToArray());

            // If it's 10 or more digits, take the last 10 (to handle country codes)
            if (digits.Length >= 10)
            {
                // Keeps the last ten digits. Example: "+44 7700 900123" has 12 digits and becomes
                // "7700900123".
                return digits.Substring(digits.Length - 10);
            }

            // A name with no digits, such as a resolved contact name, is matched by its lowercase
            // text instead.
            return string.IsNullOrEmpty(digits) ? participant.ToLower() : digits;
        }

        /// <summary>
        /// Save a copy of the database with deleted messages removed (for printing purposes)
        /// </summary>
        public static void SaveEditedCopy(string originalPath, string destinationPath, HashSet<long> deletedMessageIDs)
        {
            Console.WriteLine($"💾 Saving edited database copy");
            Console.WriteLine($"   From: {originalPath}");
            Console.WriteLine($"   To: {destinationPath}");
            Console.WriteLine($"   Deleting {deletedMessageIDs.Count} messages");

            // Choosing the original as the destination would delete it below before the copy.
            if (string.Equals(Path.GetFullPath(originalPath), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The edited copy cannot replace the original database. Choose another file.");
            }

            // Copy the original database to the destination
            if (File.Exists(destinationPath))
            {
                // Any existing file at the destination is replaced without asking.
                File.Delete(destinationPath);
            }

            // The original file is only read; all deletes happen on this copy.
            File.Copy(originalPath, destinationPath);
            Console.WriteLine($"✅ Database copied");

            // Open the copied database for read-write
            using (var connection = new SqliteConnection($"Data Source={destinationPath};Mode=ReadWrite"))
            {
                connection.Open();
                Console.WriteLine($"✅ Opened copied database for editing");

                // Delete the messages
                int deletedCount = 0;
                using (var transaction = connection.BeginTransaction())
                {
                    // Messages are removed only from the message table; join and attachment rows
                    // stay in place.
                    foreach (var messageID in deletedMessageIDs)
                    {
                        var deleteSql = "DELETE FROM message WHERE ROWID = @id";
                        using (var command = new SqliteCommand(deleteSql, connection, transaction))
                        {
                            command.Parameters.AddWithValue("@id", messageID);
                            try
                            {
                                command.ExecuteNonQuery();
                                deletedCount++;
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is logged and rethrown, so the transaction
                                // rolls back and the caller reports the failure.
                                Console.WriteLine($"⚠️ Failed to delete message {messageID}: {ex.Message}");
                                throw;
                            }
                        }
                    }
                    transaction.Commit();
                }
                Console.WriteLine($"✅ Deleted {deletedCount} messages");

                // Vacuum to compact the database
                Console.WriteLine($"🧹 Vacuuming database...");
                // VACUUM must run outside the transaction, which is why it comes after the commit;
                // if it fails, the deletions are still saved.
                using (var command = new SqliteCommand("VACUUM", connection))
                {
                    try
                    {
                        command.ExecuteNonQuery();
                        Console.WriteLine($"✅ Database vacuumed successfully");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠️ Vacuum failed: {ex.Message}");
                    }
                }
            }

            Console.WriteLine($"✅ Edited copy saved successfully");
        }
    }
}
