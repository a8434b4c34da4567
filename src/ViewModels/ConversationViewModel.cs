/*
 * Holds the state behind a single conversation view and manages message deletion through an edit
 * mode. LoadConversation sets the name, participant text, group flag and messages. DisplayMessages
 * derives the list to show and caches it until Messages, ConversationCopy or a deletion
 * invalidates it. EnterEditMode snapshots the messages that are not yet deleted into a
 * ConversationCopy, DeleteMessage records IDs in that copy, SaveEdits folds them into the
 * permanent set, and CancelEdits discards them. Every change raises PropertyChanged so bindings
 * re-read DisplayMessages.
 */
using EvveVex.Models;
using EvveVex.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using LicenseManager = EvveVex.Services.LicenseManager;

namespace EvveVex.ViewModels
{
    public class ConversationViewModel : INotifyPropertyChanged
    {
        private List<Message> _messages = new();
        private string _conversationName = string.Empty;
        private string _participantsText = string.Empty;
        private bool _isGroupChat = false;
        private bool _showMedia = true;
        private bool _isEditMode = false;
        private ConversationCopy? _conversationCopy = null;
        /// <summary>
        /// IDs removed by saved edits. This set only grows: SaveEdits adds to it and nothing here
        /// removes from it.
        /// </summary>
        private HashSet<long> _permanentlyDeletedMessageIDs = new();
        private string? _databasePath = null;  // Path to the database file for live reload
        private string? _attachmentBasePath = null;  // Base path for attachment files
        /// <summary>
        /// The cached list counts as usable only while _displayMessagesCacheValid is true and this
        /// list is non-null; InvalidateDisplayMessagesCache resets both.
        /// </summary>
        private List<Message>? _cachedDisplayMessages = null;
        private bool _displayMessagesCacheValid = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string ConversationName
        {
            get => _conversationName;
            set
            {
                _conversationName = value;
                OnPropertyChanged();
            }
        }

        public string ParticipantsText
        {
            get => _participantsText;
            set
            {
                _participantsText = value;
                OnPropertyChanged();
            }
        }

        public bool IsGroupChat
        {
            get => _isGroupChat;
            set
            {
                _isGroupChat = value;
                OnPropertyChanged();
                // Recomputes ShowSender on whatever list is current at that moment.
                UpdateShowSender();
            }
        }

        public List<Message> Messages
        {
            get => _messages;
            set
            {
                _messages = value;
                // The cache is invalidated before the notifications, so bindings that react to
                // DisplayMessages get a recomputed list.
                InvalidateDisplayMessagesCache();
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasMessages));
                OnPropertyChanged(nameof(DisplayMessages));
            }
        }

        /// <summary>
        /// Counts the raw messages, not DisplayMessages, so it stays true even when every message
        /// is deleted or hidden by the limit.
        /// </summary>
        public bool HasMessages => _messages.Count > 0;

        public bool ShowMedia
        {
            get => _showMedia;
            set
            {
                _showMedia = value;
                OnPropertyChanged();
            }
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                _isEditMode = value;
                OnPropertyChanged();
            }
        }

        public ConversationCopy? ConversationCopy
        {
            get => _conversationCopy;
            set
            {
                _conversationCopy = value;
                InvalidateDisplayMessagesCache();
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayMessages));
            }
        }

        /// <summary>
        /// Returns the cached list when valid. Otherwise the source is the copy's visible messages
        /// in edit mode, or Messages minus permanent deletions outside it. On a free licence the
        /// result is then cut to the first GetMessageLimit entries: with a limit of 50 and 80
        /// candidates, messages 1 to 50 are shown.
        /// </summary>
        public List<Message> DisplayMessages
        {
            get
            {
                if (_displayMessagesCacheValid && _cachedDisplayMessages != null)
                {
                    return _cachedDisplayMessages;
                }

                List<Message> result;
                if (_conversationCopy != null)
                {
                    result = _conversationCopy.VisibleMessages;
                }
                else
                {
                    result = Messages
                        .Where(m => !_permanentlyDeletedMessageIDs.Contains(m.Id))
                        .ToList();
                }

                // Enforce message limit for free version
                int messageLimit = LicenseManager.GetMessageLimit();
                if (LicenseManager.IsFree() && result.Count > messageLimit)
                {
                    result = result.Take(messageLimit).ToList();
                }

                _cachedDisplayMessages = result;
                _displayMessagesCacheValid = true;

                return result;
            }
        }

        private void InvalidateDisplayMessagesCache()
        {
            _displayMessagesCacheValid = false;
            _cachedDisplayMessages = null;
        }

        public string? DatabasePath
        {
            get => _databasePath;
            set
            {
                _databasePath = value;
                OnPropertyChanged();
            }
        }

        public string? AttachmentBasePath
        {
            get => _attachmentBasePath;
            set
            {
                _attachmentBasePath = value;
                OnPropertyChanged();
            }
        }

        public void LoadConversation(Conversation conversation, List<Message> messages, string? databasePath = null, string? attachmentBasePath = null)
        {
            ConversationName = conversation.DisplayName;
            // For ["A","B","C"] this gives "3 participants: A, B, C"; one participant gives "A"
            // and none gives an empty string.
            ParticipantsText = conversation.Participants.Count > 1
                ? $"{conversation.Participants.Count} participants: {string.Join(", ", conversation.Participants)}"
                : string.Join(", ", conversation.Participants);

            // Only more than two participants counts as a group, so a chat with exactly two
            // participants is not one.
            IsGroupChat = conversation.Participants.Count > 2;
            Messages = messages;
            DatabasePath = databasePath;
            AttachmentBasePath = attachmentBasePath;
            // Needed because the IsGroupChat setter above ran on the previous message list, before
            // Messages was replaced.
            UpdateShowSender();
        }

        private void UpdateShowSender()
        {
            foreach (var message in _messages)
            {
                // Sender names appear only for incoming messages in group chats.
                message.ShowSender = IsGroupChat && !message.IsFromMe;
            }
        }

        /// <summary>
        /// Starts from Messages minus permanent deletions, not from DisplayMessages. The
        /// free-licence cut is applied later, when DisplayMessages reads the copy.
        /// </summary>
        public void EnterEditMode()
        {
            // Create a new ConversationCopy from current messages
            var excludingPermanentlyDeleted = _messages
                .Where(m => !_permanentlyDeletedMessageIDs.Contains(m.Id))
                .ToList();

            // Create a placeholder conversation - ConversationCopy only uses the messages
            var placeholderConv = new Conversation("", new List<string>(), 0, new List<Message>());
            // Each edit session starts with an empty set of deleted IDs. Assigning the property
            // clears the cache and raises DisplayMessages.
            ConversationCopy = new ConversationCopy(placeholderConv, excludingPermanentlyDeleted, new HashSet<long>());
            IsEditMode = true;
        }

        public void DeleteMessage(Message message)
        {
            // Outside edit mode there is no copy, so the call is ignored.
            if (_conversationCopy == null) return;
            // Because the IDs are kept in a set, deleting the same message twice has no extra
            // effect.
            _conversationCopy.DeletedMessageIDs.Add(message.Id);
            InvalidateDisplayMessagesCache();
            OnPropertyChanged(nameof(DisplayMessages));
        }

        public void SaveEdits()
        {
            if (_conversationCopy != null)
            {
                foreach (var id in _conversationCopy.DeletedMessageIDs)
                {
                    _permanentlyDeletedMessageIDs.Add(id);
                }
            }

            ConversationCopy = null;
            IsEditMode = false;
            InvalidateDisplayMessagesCache();
            OnPropertyChanged(nameof(DisplayMessages));
        }

        public void CancelEdits()
        {
            ConversationCopy = null;
            IsEditMode = false;
            InvalidateDisplayMessagesCache();
            OnPropertyChanged(nameof(DisplayMessages));
        }

        /// <summary>
        /// Includes deletions still pending in an open edit session. It returns a new set, so
        /// callers cannot change either internal set through it.
        /// </summary>
        public HashSet<long> GetAllDeletedMessageIDs()
        {
            var allDeleted = new HashSet<long>(_permanentlyDeletedMessageIDs);
            if (_conversationCopy != null)
            {
                allDeleted.UnionWith(_conversationCopy.DeletedMessageIDs);
            }
            return allDeleted;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
