/*
 * Models one chat message with its sender, time, text, attachments and an optional link to another
 * message, which marks it as a reaction. ReactionType names the codes 2000 to 2005, and ToEmoji
 * turns each into its emoji.
 */
namespace EvveVex.Models;

public class Message
{
    public long Id { get; set; }
    public string? Text { get; set; }
    public DateTime Date { get; set; }
    public bool IsFromMe { get; set; }
    public string Sender { get; set; } = string.Empty;
    public string? AssociatedMessageGUID { get; set; }
    public int? AssociatedMessageType { get; set; }
    public List<Attachment> Attachments { get; set; } = new();
    public bool ShowSender { get; set; } = false;
    
    /// <summary>
    /// Only the GUID decides: a message with a GUID but no type is still a reaction, with a null
    /// ReactionType.
    /// </summary>
    public bool IsReaction => AssociatedMessageGUID != null;
    /// <summary>
    /// The cast is unchecked, so a type such as 3000 yields an unnamed ReactionType that ToEmoji
    /// turns into an empty string.
    /// </summary>
    public ReactionType? ReactionType => AssociatedMessageType.HasValue ? (ReactionType)AssociatedMessageType.Value : null;
    public bool HasAttachments => Attachments.Any();
    public bool HasMedia => Attachments.Any(a => a.IsImage);
    /// <summary>
    /// HasMedia and this can both be true when a message mixes images and other files.
    /// </summary>
    public bool HasNonMediaAttachments => Attachments.Any(a => !a.IsImage);

    public Message(long id, string? text, DateTime date, bool isFromMe, string sender)
    {
        Id = id;
        Text = text;
        Date = date;
        IsFromMe = isFromMe;
        Sender = sender;
    }

    public override bool Equals(object? obj)
    {
        return obj is Message message && Id == message.Id;
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}

public enum ReactionType
{
    Love = 2000,
    Like = 2001,
    Dislike = 2002,
    Laugh = 2003,
    Emphasize = 2004,
    Question = 2005
}

public static class ReactionTypeExtensions
{
    public static string ToEmoji(this ReactionType reactionType)
    {
        return reactionType switch
        {
            ReactionType.Love => "❤️",
            ReactionType.Like => "👍",
            ReactionType.Dislike => "👎",
            ReactionType.Laugh => "😂",
            ReactionType.Emphasize => "‼️",
            ReactionType.Question => "❓",
            _ => ""
        };
    }
}
