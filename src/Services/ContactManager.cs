using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using EvveVex.Models;

namespace EvveVex.Services
{
    /// <summary>
    /// Maps phone numbers and e-mail addresses from an address book to contact display names.
    /// </summary>
    public class ContactManager : IDisposable
    {
        private Dictionary<string, string> _phoneToNameMap = new Dictionary<string, string>();
        private Dictionary<string, string> _emailToNameMap = new Dictionary<string, string>();
        private List<Contact> _allContacts = new List<Contact>();

        /// <summary>
        /// Load all contacts from an AddressBook.sqlitedb file
        /// </summary>
        public void LoadContacts(string addressBookPath)
        {
            Console.WriteLine($"📇 Loading contacts from: {addressBookPath}");

            // Reloading replaces all earlier data rather than merging with it.
            _phoneToNameMap.Clear();
            _emailToNameMap.Clear();
            _allContacts.Clear();

            // The database is opened read-only, so the backup copy is never changed.
            using var connection = new SqliteConnection($"Data Source={addressBookPath};Mode=ReadOnly");
            connection.Open();

            // Query to get all contacts with their phone numbers and emails
            var query = @"
                    SELECT
                        p.ROWID,
                        p.first,
                        p.last,
                        m.property,
                        m.value
                    FROM ABPerson p
                    LEFT JOIN ABMultiValue m ON m.record_id = p.ROWID
                    WHERE m.property IN (3, 4) OR m.property IS NULL
                    ORDER BY p.ROWID";

            using var command = new SqliteCommand(query, connection);
            using var reader = command.ExecuteReader();

            var contactsById = new Dictionary<long, Contact>();

            while (reader.Read())
            {
                var rowId = reader.GetInt64(0);
                var firstName = reader.IsDBNull(1) ? null : reader.GetString(1);
                var lastName = reader.IsDBNull(2) ? null : reader.GetString(2);
                var property = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3);
                var value = reader.IsDBNull(4) ? null : reader.GetString(4);

                // Get or create contact
                if (!contactsById.ContainsKey(rowId))
                {
                    var contact = new Contact(rowId, firstName, lastName, null, null);
                    contactsById[rowId] = contact;
                    _allContacts.Add(contact);
                }

                var contactObj = contactsById[rowId];

                // Add phone number or email to maps
                if (property == 3 && !string.IsNullOrEmpty(value)) // 3 = phone
                {
                    var normalizedPhone = NormalizePhoneNumber(value);
                    if (!string.IsNullOrEmpty(normalizedPhone))
                    {
                        // If two contacts share a number, the last row read wins.
                        _phoneToNameMap[normalizedPhone] = contactObj.DisplayName;
                    }
                }
                else if (property == 4 && !string.IsNullOrEmpty(value)) // 4 = email
                {
                    // E-mails are matched case-insensitively; LookupContactName must normalize the
                    // same way.
                    var normalizedEmail = value.ToLower().Trim();
                    _emailToNameMap[normalizedEmail] = contactObj.DisplayName;
                }
            }

            Console.WriteLine($"✅ Loaded {_allContacts.Count} contacts");
            Console.WriteLine($"   📞 {_phoneToNameMap.Count} phone numbers");
            Console.WriteLine($"   📧 {_emailToNameMap.Count} email addresses");
        }

        /// <summary>
        /// Look up a contact name by phone number or email address
        /// </summary>
        public string? LookupContactName(string? identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return null;
            }

            // Check if it's an email address
            if (identifier.Contains("@"))
            {
                var normalizedEmail = identifier.ToLower().Trim();
                return _emailToNameMap.TryGetValue(normalizedEmail, out var name) ? name : null;
            }

            // Otherwise treat as phone number
            var normalized = NormalizePhoneNumber(identifier);
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }

            return _phoneToNameMap.TryGetValue(normalized, out var phoneName) ? phoneName : null;
        }

        /// <summary>
        /// Get a copy of all loaded contacts
        /// </summary>
        public List<Contact> GetAllContacts()
        {
            return new List<Contact>(_allContacts);
        }

        /// <summary>
        /// Normalize phone number for matching
        /// Handles formats like: +1 (555) 123-4567, 555-123-4567, 5551234567
        /// </summary>
        private string NormalizePhoneNumber(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return string.Empty;
            }

            // Extract only digits
            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // Keep only the last 10 digits so a leading country code is ignored
            // This makes "15551234567" and "5551234567" both normalize to "5551234567"
            // US phone numbers are 10 digits (area code + 7-digit number)
            if (digits.Length >= 10)
            {
                return digits.Substring(digits.Length - 10);
            }

            return digits;
        }

        public void Dispose()
        {
            _phoneToNameMap.Clear();
            _emailToNameMap.Clear();
            _allContacts.Clear();
        }
    }
}
