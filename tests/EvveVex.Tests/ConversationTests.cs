/*
 * Loads Messages databases built by Fixtures through DatabaseManager.LoadDatabase, which must run
 * before GetMessagesForConversation. A conversation's Id joins its merged chat ids with '+'; Open
 * splits it, fetches each chat and sorts by date before ConversationViewModel.LoadConversation
 * receives the messages. The view model hides messages in edit mode, and SaveEditedCopy writes a
 * new database without the ids from GetAllDeletedMessageIDs, leaving the source unchanged. Further
 * tests cover merging by contact and by number format, the 250-message cap, and databases that
 * lack a table.
 */
using EvveVex.Models;
using EvveVex.Services;
using EvveVex.ViewModels;

namespace EvveVex.Tests;

/// <summary>
/// Jobs 1 to 3: load a Messages database with its contacts, open a conversation, hide messages
/// and save an edited copy; each as MainWindow joins the parts.
/// </summary>
public class ConversationTests
{
    /// <summary>
    /// Jane writes from a phone number (chat 1) and an e-mail address (chat 2); Bob and an unknown
    /// number share a group chat with her (chat 3); chat 4 holds only blank text; chat 5 has no
    /// participants.
    /// </summary>
    private static (string Db, ContactManager Contacts) Load()
    {
        var folder = Fixtures.NewFolder();
        var db = Fixtures.SmsDb(folder);
        // A formatted number; the contact stores bare digits, so matching must ignore punctuation
        // and the leading +1.
        Fixtures.Handle(db, 1, "+1 (555) 123-4567");
        // Mixed case, while the contact stores the address in lower case.
        Fixtures.Handle(db, 2, "Jane@Example.com");
        Fixtures.Handle(db, 3, "+15559876543");
        Fixtures.Handle(db, 4, "+15550000000");
        Fixtures.Chat(db, 1, 1);
        Fixtures.Chat(db, 2, 2);
        // Group chat; handle 4 has no contact, so it should appear as its raw number.
        Fixtures.Chat(db, 3, 1, 3, 4);
        Fixtures.Chat(db, 4, 3);
        // No participants, so chat 5 should not be loaded.
        Fixtures.Chat(db, 5);
        Fixtures.Message(db, 1, 1, "Hi from my phone", 700_000_000, handleId: 1);
        Fixtures.Message(db, 2, 2, "Hi from my mail", 700_000_100, handleId: 2);
        Fixtures.Message(db, 1, 3, "Hello Jane", 700_000_200, fromMe: true);
        Fixtures.Message(db, 3, 4, "Group hello", 700_000_300, handleId: 3);
        Fixtures.Message(db, 3, 5, "Mine", 700_000_400, fromMe: true);
        // Only spaces, so chat 4 should be dropped as empty.
        Fixtures.Message(db, 4, 6, "  ", 700_000_500, handleId: 3);
        Fixtures.Message(db, 5, 7, "Nobody", 700_000_600);
        // Two ABPerson rows with the same name, one for the phone and one for the e-mail; the
        // second person's number is written with parentheses.
        var addressBook = Fixtures.AddressBook(folder, ("Jane", "Doe", 3, "5551234567"), ("Jane", "Doe", 4, "jane@example.com"), ("Bob", "Smith", 3, "(555) 987-6543"));

        var contacts = new ContactManager();
        contacts.LoadContacts(addressBook);
        return (db, contacts);
    }

    /// <summary>
    /// Chats 1 and 2 with one number written in two formats.
    /// </summary>
    private static string TwoChatsOfOneNumber()
    {
        var db = Fixtures.SmsDb(Fixtures.NewFolder());
        Fixtures.Handle(db, 1, "+1 (555) 123-4567");
        // The same number without +1 or punctuation, so the chats merge even with no contacts.
        Fixtures.Handle(db, 2, "5551234567");
        Fixtures.Chat(db, 1, 1);
        Fixtures.Chat(db, 2, 2);
        return db;
    }

    /// <summary>
    /// Each part of an Id such as "2+1" is trimmed and loaded on its own, and the union is sorted
    /// by date into one timeline, oldest first.
    /// </summary>
    private static List<Message> Open(DatabaseManager manager, Conversation conversation) =>
        conversation.Id.Split('+').SelectMany(id => manager.GetMessagesForConversation(long.Parse(id.Trim()))).OrderBy(m => m.Date).ToList();

    [Fact]
    public void LoadsConversationsWithContactNamesAndMergesOnePersonsChats()
    {
        var (db, contacts) = Load();
        var conversations = new DatabaseManager().LoadDatabase(db, null, contacts);

        // Chats 1 and 2 become one and chats 4 and 5 are left out, so two remain.
        Assert.Equal(2, conversations.Count);
        var jane = Assert.Single(conversations, c => c.Id == "2+1");
        Assert.Equal("Jane Doe", jane.DisplayName);
        // Messages 1 and 3 of chat 1 plus message 2 of chat 2.
        Assert.Equal(3, jane.MessageCount);
        var group = Assert.Single(conversations, c => c.Id == "3");
        // Ordinal order puts '+' before letters; the unknown number stays as stored.
        Assert.Equal(new[] { "+15550000000", "Bob Smith", "Jane Doe" }, group.Participants.OrderBy(p => p, StringComparer.Ordinal));
        // Stored as 700_000_000 seconds in nanoseconds; the loaded Date is that many seconds after
        // the Mac epoch, in local time.
        Assert.Equal(Fixtures.MacEpoch.AddSeconds(700_000_000).ToLocalTime(), jane.Messages[0].Date);
    }

    [Fact]
    public void NumbersInOtherFormatsMergeWithoutContacts()
    {
        var db = TwoChatsOfOneNumber();
        Fixtures.Message(db, 1, 1, "one", 700_000_000);
        Fixtures.Message(db, 2, 2, "two", 700_000_001);

        // Called without contacts, so the merge rests only on normalizing the number.
        var conversation = Assert.Single(new DatabaseManager().LoadDatabase(db));
        Assert.Equal("2+1", conversation.Id);
    }

    [Fact]
    public void OpeningAConversationShowsEveryMergedChatOldestFirstWithSendersInGroupsOnly()
    {
        var (db, contacts) = Load();
        var manager = new DatabaseManager();
        var conversations = manager.LoadDatabase(db, null, contacts);

        var jane = conversations.Single(c => c.Id == "2+1");
        var messages = Open(manager, jane);
        // Dates 700_000_000, +100 and +200 put ids 1, 2, 3 in that order.
        Assert.Equal(new long[] { 1, 2, 3 }, messages.Select(m => m.Id));
        Assert.Equal(new[] { "Jane Doe", "Jane Doe", "Me" }, messages.Select(m => m.Sender));
        var viewModel = new ConversationViewModel();
        viewModel.LoadConversation(jane, messages, db);
        Assert.True(viewModel.HasMessages);
        Assert.All(viewModel.DisplayMessages, m => Assert.False(m.ShowSender));

        var group = conversations.Single(c => c.Id == "3");
        viewModel.LoadConversation(group, Open(manager, group), db);
        // Message 4 from handle 3 shows its sender; message 5, sent by Me, does not.
        Assert.Equal(new[] { true, false }, viewModel.DisplayMessages.Select(m => m.ShowSender));
        Assert.Equal("3 participants: " + string.Join(", ", group.Participants), viewModel.ParticipantsText);
    }

    [Fact]
    public void FreeTierKeepsTheFirst250Messages()
    {
        var db = TwoChatsOfOneNumber();
        // Ids 1 to 200 go to chat 1 and 201 to 500 to chat 2, dated in id order.
        for (int i = 1; i <= 500; i++)
        {
            Fixtures.Message(db, i <= 200 ? 1 : 2, i, $"message {i}", 700_000_000 + i);
        }
        var manager = new DatabaseManager();
        var conversation = Assert.Single(manager.LoadDatabase(db));

        // The manager keeps the first 250 messages of each chat: ids 201 to 450 of the 300 in chat
        // 2.
        Assert.Equal(Enumerable.Range(201, 250), manager.GetMessagesForConversation(2).Select(m => (int)m.Id));
        var viewModel = new ConversationViewModel();
        viewModel.LoadConversation(conversation, Open(manager, conversation), db);
        // The 450 merged messages (200 + 250) are sorted, and the view model again keeps the first
        // 250: ids 1 to 250.
        Assert.Equal(Enumerable.Range(1, 250), viewModel.DisplayMessages.Select(m => (int)m.Id));
    }

    [Fact]
    public void HiddenMessagesStayOutOfTheViewAndTheEditedCopy()
    {
        var (db, contacts) = Load();
        var manager = new DatabaseManager();
        var jane = manager.LoadDatabase(db, null, contacts).Single(c => c.Id == "2+1");
        var viewModel = new ConversationViewModel();
        viewModel.LoadConversation(jane, Open(manager, jane), db);

        viewModel.EnterEditMode();
        // Hides message 1 in the view only; CancelEdits then brings it back.
        viewModel.DeleteMessage(viewModel.DisplayMessages[0]);
        Assert.Equal(new long[] { 2, 3 }, viewModel.DisplayMessages.Select(m => m.Id));
        viewModel.CancelEdits();
        Assert.Equal(new long[] { 1, 2, 3 }, viewModel.DisplayMessages.Select(m => m.Id));

        viewModel.EnterEditMode();
        // Index 2 is message 3; SaveEdits keeps this hide and leaves edit mode.
        viewModel.DeleteMessage(viewModel.DisplayMessages[2]);
        viewModel.SaveEdits();
        Assert.False(viewModel.IsEditMode);
        Assert.Equal(new long[] { 1, 2 }, viewModel.DisplayMessages.Select(m => m.Id));

        var copy = Path.Combine(Fixtures.NewFolder(), "edited.db");
        // Only message 3 is in the deleted set, because the earlier hide was cancelled; the copy
        // loses one of seven rows.
        DatabaseManager.SaveEditedCopy(viewModel.DatabasePath!, copy, viewModel.GetAllDeletedMessageIDs());
        Assert.Equal(7, Fixtures.Count(db, "message"));
        Assert.Equal(6, Fixtures.Count(copy, "message"));
        // When source and destination are the same file, the call throws IOException, and the
        // count after it shows the database untouched.
        Assert.Throws<IOException>(() => DatabaseManager.SaveEditedCopy(db, db, viewModel.GetAllDeletedMessageIDs()));
        Assert.Equal(7, Fixtures.Count(db, "message"));
        var reopened = new DatabaseManager();
        // Reloading the copy shows message 3 gone from the merged conversation.
        var editedJane = reopened.LoadDatabase(copy, null, contacts).Single(c => c.Id == "2+1");
        Assert.Equal(new long[] { 1, 2 }, Open(reopened, editedJane).Select(m => m.Id));
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("message")]
    public void ADatabaseWithoutTheChatOrMessageTableIsRefused(string table)
    {
        var db = Fixtures.SmsDb(Fixtures.NewFolder());
        Fixtures.Execute(db, $"DROP TABLE {table}");

        // xUnit's Assert.Throws matches the exact type, so LoadDatabase must throw a plain
        // Exception whose message names the missing table.
        var error = Assert.Throws<Exception>(() => new DatabaseManager().LoadDatabase(db));
        Assert.Contains($"'{table}' table", error.Message);
    }

    [Fact]
    public void OpeningBeforeLoadingFails()
    {
        // Without LoadDatabase there is no open database to read.
        Assert.Throws<InvalidOperationException>(() => new DatabaseManager().GetMessagesForConversation(1));
    }
}
