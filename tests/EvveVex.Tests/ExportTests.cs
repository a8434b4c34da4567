/*
 * Builds a three-message conversation in memory, passes it to CsvExporter and PdfGenerator, and
 * checks the files they write. The messages cover text that needs CSV quoting, a message with no
 * text and two attachments (one with an empty path), and emoji. The CSV tests compare exact text.
 * The PDF test checks each file's header and that a picture was embedded.
 */
using System.Text;
using EvveVex.Models;
using EvveVex.Services;

namespace EvveVex.Tests;

/// <summary>
/// Jobs 9 and 10: export to CSV and to PDF, one conversation and several.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// Its kind is unspecified; the CSV shows its clock time unchanged.
    /// </summary>
    private static readonly DateTime When = new(2024, 3, 5, 14, 7, 9);

    /// <summary>
    /// picture is the first attachment's path: empty for the CSV tests, and a real PNG file for the
    /// PDF test.
    /// </summary>
    private static (Conversation, List<Message>) Conversation(string picture)
    {
        var messages = new List<Message>
        {
            new(1, "Hello, \"friend\"\nsee you", When, true, "Me"),
            new(2, null, When.AddMinutes(1), false, "Jane Doe")
            {
                Attachments = { new Attachment(7, "IMG_0001.png", "image/png", picture), new Attachment(8, "notes.pdf", "application/pdf", "") }
            },
            new(3, "Party 🎉🥳 tonight", When.AddDays(1), false, "Jane Doe"),
        };
        return (new Conversation("2+1", new List<string> { "Jane Doe" }, messages.Count, messages), messages);
    }

    private static string Picture()
    {
        var path = Path.Combine(Fixtures.NewFolder(), "IMG_0001.png");
        File.WriteAllBytes(path, Fixtures.Png);
        return path;
    }

    [Fact]
    public void CsvHoldsEveryMessageQuotedWhereNeeded()
    {
        var (conversation, messages) = Conversation("");
        var path = Path.Combine(Fixtures.NewFolder(), "out.csv");

        new CsvExporter().ExportToCSV(conversation, messages, path);

        var bytes = File.ReadAllBytes(path);
        // A UTF-8 byte order mark comes first.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // The comma, quotes and newline cause the first text to be quoted, with inner quotes
        // doubled. A null text becomes (no text), and attachment names join with "; ". The newline
        // inside the quoted field stays \n, while each row ends with Environment.NewLine.
        var lines = new[]
        {
            "Date,Time,Sender,Message,Attachments",
            "2024-03-05,14:07:09,Me,\"Hello, \"\"friend\"\"\nsee you\",",
            "2024-03-05,14:08:09,Jane Doe,(no text),IMG_0001.png; notes.pdf",
            "2024-03-06,14:07:09,Jane Doe,Party 🎉🥳 tonight,",
        };
        Assert.Equal(string.Join(Environment.NewLine, lines) + Environment.NewLine, Encoding.UTF8.GetString(bytes[3..]));
    }

    [Fact]
    public void CsvOfSeveralConversationsNamesEachRowsConversation()
    {
        var (conversation, messages) = Conversation("");
        var group = new Conversation("3", new List<string> { "Bob", "Jane" }, 1, new List<Message>());
        var path = Path.Combine(Fixtures.NewFolder(), "all.csv");

        new CsvExporter().ExportMultipleToCSV(new List<(Conversation, List<Message>)>
        {
            (conversation, messages),
            (group, new List<Message> { new(4, "Hi all", When, false, "Bob") })
        }, path);

        var lines = File.ReadAllLines(path);
        // A leading Conversation column names each row's conversation.
        Assert.Equal("Conversation,Date,Time,Sender,Message,Attachments", lines[0]);
        // ReadAllLines splits the first message at its embedded newline, so only the start of this
        // line is checked.
        Assert.StartsWith("Jane Doe,2024-03-05,14:07:09,Me,", lines[1]);
        // Several participants are joined with ", ", and that comma forces quotes around the name.
        Assert.Equal("\"Bob, Jane\",2024-03-05,14:07:09,Bob,Hi all,", lines[^1]);
    }

    [Fact]
    public void PdfIsWrittenWithPicturesAndEmoji()
    {
        var (conversation, messages) = Conversation(Picture());
        var folder = Fixtures.NewFolder();
        // A4 with a binding margin; the emoji text must not stop generation, though only the
        // header and image are checked.
        var generator = new PdfGenerator(new PdfGenerator.PdfOptions { PageSizeOption = "A4", AddBindingMargin = true });

        generator.GeneratePdf(conversation, messages, Path.Combine(folder, "one.pdf"));
        generator.GenerateMultiConversationPdf(new List<(Conversation, List<Message>)>
        {
            (conversation, messages),
            (new Conversation("3", new List<string> { "Bob", "Jane", "Ann" }, 1, messages), messages)
        }, Path.Combine(folder, "all.pdf"));

        foreach (var name in new[] { "one.pdf", "all.pdf" })
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, name));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        }
        // Latin1 maps each byte to one character, so the binary PDF can be searched for the image
        // object made from the picture file.
        Assert.Contains("/Subtype /Image", Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(folder, "one.pdf"))));
    }
}
