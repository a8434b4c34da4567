/*
 * Conversation groups messages and participant names under a string id and is compared by that id
 * alone; ConversationCopy pairs an original conversation with an edited message list and a set of
 * deleted message ids.
 */
namespace EvveVex.Models;

public class Conversation
{
    public string Id { get; set; }
    public List<string> Participants { get; set; } = new();
    /// <summary>
    /// Stored as passed in; nothing here keeps it equal to Messages.Count.
    /// </summary>
    public int MessageCount { get; set; }
    public List<Message> Messages { get; set; } = new();
    /// <summary>
    /// Joins every participant with ", ", giving an empty string when there are none.
    /// </summary>
    public string DisplayName => string.Join(", ", Participants);

    public Conversation(string id, List<string> participants, int messageCount, List<Message> messages)
    {
        Id = id;
        Participants = participants;
        MessageCount = messageCount;
        Messages = messages;
    }

    public override bool Equals(object? obj)
    {
        return obj is Conversation conversation && Id == conversation.Id;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}

public class ConversationCopy
{
    public Conversation OriginalConversation { get; set; }
    public List<Message> EditedMessages { get; set; } = new();
    public HashSet<long> DeletedMessageIDs { get; set; } = new();
    
    /// <summary>
    /// Rebuilt on each read: edited messages 1, 2, 3 with deleted ids {2} yield messages 1 and 3,
    /// in edited order.
    /// </summary>
    public List<Message> VisibleMessages => EditedMessages.Where(m => !DeletedMessageIDs.Contains(m.Id)).ToList();

    public ConversationCopy(Conversation originalConversation, List<Message> editedMessages, HashSet<long> deletedMessageIDs)
    {
        OriginalConversation = originalConversation;
        EditedMessages = editedMessages;
        DeletedMessageIDs = deletedMessageIDs;
    }
}
